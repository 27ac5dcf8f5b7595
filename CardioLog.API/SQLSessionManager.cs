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

		/// <summary>
		/// Cancels the SQL work the browser session started: ends each of its SQL sessions (KILL) and forgets them.
		/// </summary>
		public static void Kill(string browserSessionId)
		{
			foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT DISTINCT spid FROM tab_sql_sessions WHERE browserSessionId = @id", Util.Param("@id", browserSessionId)).Tables[0].Rows)
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "KILL " + Convert.ToInt32(row["spid"]));
			Delete(browserSessionId);
		}
	}
}
