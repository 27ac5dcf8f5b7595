using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// The SQL sessions running for a browser session (tab_sql_sessions).
	/// </summary>
	public static class SQLSessionManager
	{
		/// <summary>
		/// Forgets the browser session's SQL sessions once its request is done.
		/// </summary>
		public static void Delete(string browserSessionId)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_sql_sessions WHERE browserSessionId = @id", Util.Param("@id", browserSessionId));
		}
	}
}
