using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// Usage statistics of the CardioLog database (tab_sql_stats).
	/// </summary>
	public static class SQLStats
	{
		#region Methods

		/// <summary>
		/// Records the current number of rows of each event table.
		/// </summary>
		public static void CollectSQLStatistics()
		{
			foreach (string table in new string[] { "tab_temp_event_log", "tab_event_log", "tab_archive_event_log", "tab_quarantine_event_log" })
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
					"INSERT INTO tab_sql_stats (statDate, tableName, rowsCount) SELECT getdate(), @tableName, count(*) FROM " + table,
					Util.Param("@tableName", table));
		}

		#endregion
	}
}
