using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace CardioLog.API
{
	/// <summary>
	/// The SQL sessions running for a browser session (tab_sql_sessions).
	/// </summary>
	public static class SQLSessionManager
	{
		/// <summary>
		/// An open connection to the CardioLog database for the data engine's queries; in a web request with a session,
		/// its SQL session (@@SPID) is recorded once for the browser session, so that Kill can end the work done on it.
		/// </summary>
		public static SqlConnection Open()
		{
			SqlConnection connection = new SqlConnection(Util.ConnectionString);
			connection.Open();
			if (HttpContext.Current != null && HttpContext.Current.Session != null)
				using (SqlCommand command = new SqlCommand("IF NOT EXISTS (SELECT spid FROM tab_sql_sessions WHERE browserSessionId = @id AND spid = @@SPID) " +
					"INSERT INTO tab_sql_sessions (browserSessionId, spid) VALUES (@id, @@SPID)", connection))
				{
					command.Parameters.Add(Util.Param("@id", HttpContext.Current.Session.SessionID));
					command.ExecuteNonQuery();
				}
			return connection;
		}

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
