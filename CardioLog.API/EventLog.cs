using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A usage event. Events are written to tab_temp_event_log (by the collector through HandleEvent.HandleLog, and
	/// directly by New); the Maintenance handler moves them into tab_event_log keeping their id.
	/// </summary>
	public class EventLog
	{
		#region Members

		/// <summary>
		/// The columns every event table has.
		/// </summary>
		private const string Columns = "id, timestamp, eventtype, t, url, splocation, referrerId, alterEvent, X, Y, value, username, session, browser, ip, P3, entityId, entityType";

		private long m_Id;

		#endregion

		private EventLog(long id)
		{
			m_Id = id;
		}

		#region Props

		/// <summary>
		/// The event's id, the same in tab_temp_event_log and, once moved, in tab_event_log.
		/// </summary>
		public long Id
		{
			get { return m_Id; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Writes one event to tab_temp_event_log and returns it. Empty texts, an empty entity id, EntityType.Null,
		/// a referrer id under 1 and a negative alter-event id are stored as NULL.
		/// </summary>
		public static EventLog New(Guid entityId, EntityType entityType, EventType eventType, string userName, string session,
			string url, string value, string x, string y, string browser, long referrerId, string ip, int t, int alterEvent,
			string p3, string spLocation)
		{
			return Insert(eventType.Id, t, url, spLocation, referrerId > 0 ? (object)referrerId : null,
				alterEvent >= 0 ? (object)(long)alterEvent : null, x, y, value, userName, session, browser, ip, p3,
				entityId == Guid.Empty ? (object)null : entityId,
				entityType == null || entityType == EntityType.Null ? (object)null : entityType.Id);
		}

		/// <summary>
		/// The number of events since the date in tab_temp_event_log or tab_event_log (tableName), of the pages under
		/// url ("" for all); lost: only the events with a page that are not linked to a portal tree item.
		/// </summary>
		public static long Count(DateTime from, string url, string tableName, bool lost)
		{
			return Convert.ToInt64(Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT count(*) FROM " + (tableName == "tab_temp_event_log" ? "tab_temp_event_log" : "tab_event_log") +
				" WHERE timestamp >= @from" + (string.IsNullOrEmpty(url) ? string.Empty : " AND url LIKE @url") +
				(lost ? " AND url IS NOT NULL AND entityId IS NULL" : string.Empty),
				Util.Param("@from", from), Util.Param("@url", url + "%")));
		}

		/// <summary>
		/// The latest processed events, newest first.
		/// </summary>
		public static DataSet EventsDataset(int top)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT TOP (@top) " + Columns + " FROM tab_event_log ORDER BY id DESC", Util.Param("@top", top));
		}

		/// <summary>
		/// Up to top collected events not processed yet: the given columns (e.g. "Url"), each row once when distinct.
		/// </summary>
		public static DataSet TempEventsDataset(int top, bool distinct, string columns)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT " + (distinct ? "DISTINCT " : string.Empty) + "TOP (@top) " + columns + " FROM tab_temp_event_log",
				Util.Param("@top", top));
		}

		/// <summary>
		/// Moves the processed events older than GlobalSettings Maintenance/ArchiveAfterMonths months into
		/// tab_archive_event_log.
		/// </summary>
		public static void ArchiveEvents()
		{
			DateTime before = DateTime.Now.AddMonths(-Convert.ToInt32(GlobalSettings.Get("Maintenance", "ArchiveAfterMonths")));
			Move("tab_event_log", "tab_archive_event_log", "timestamp < @value", before);
		}

		/// <summary>
		/// Moves the collected usage events (those with a page) into tab_quarantine_event_log, so that they are
		/// neither processed nor reported.
		/// </summary>
		public static void QuarentineEvents()
		{
			Move("tab_temp_event_log", "tab_quarantine_event_log", "url IS NOT NULL", null);
		}

		/// <summary>
		/// Deletes the collected events that match the filter (T-SQL over the event columns; none when null or "")
		/// and moves the others into tab_event_log.
		/// </summary>
		public static void MigrateTempEvents(string sqlFilter)
		{
			// events collected while this runs wait for the next run
			string maxId = Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT max(id) FROM tab_temp_event_log");
			if (maxId == null)
				return;
			if (!string.IsNullOrEmpty(sqlFilter))
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
					"DELETE FROM tab_temp_event_log WHERE id <= @maxId AND (" + sqlFilter + ")", Util.SQLCommandTimeout, Util.Param("@maxId", Convert.ToInt64(maxId)));
			Move("tab_temp_event_log", "tab_event_log", "id <= @value", Convert.ToInt64(maxId));
		}

		/// <summary>
		/// Deletes the temporary (context-based) reports of the Lite edition. Those reports are kept in the
		/// CONTEXT_BASED personal tree, which is not written yet (see VTManager), so there are none to delete.
		/// </summary>
		public static void DeleteTempReports(out string result)
		{
			result = "No temporary reports to delete.";
		}

		/// <summary>
		/// Copies the rows of one event table that match the condition (on the parameter @value) into another, then
		/// deletes them.
		/// </summary>
		private static void Move(string from, string to, string condition, object value)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO " + to + " (" + Columns + ") SELECT " + Columns + " FROM " + from + " WHERE " + condition, Util.SQLCommandTimeout,
				Util.Param("@value", value));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM " + from + " WHERE " + condition, Util.SQLCommandTimeout, Util.Param("@value", value));
		}

		/// <summary>
		/// Inserts a row into tab_temp_event_log and returns the event with its new id.
		/// </summary>
		internal static EventLog Insert(int eventType, object t, string url, string spLocation, object referrerId, object alterEvent,
			string x, string y, string value, string userName, string session, string browser, string ip, string p3,
			object entityId, object entityType)
		{
			string id = Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_temp_event_log (eventtype, t, url, splocation, referrerId, alterEvent, X, Y, value, username, session, browser, ip, P3, entityId, entityType) " +
				"VALUES (@eventtype, @t, @url, @splocation, @referrerId, @alterEvent, @X, @Y, @value, @username, @session, @browser, @ip, @P3, @entityId, @entityType); " +
				"SELECT scope_identity()",
				Util.Param("@eventtype", eventType), Util.Param("@t", t), Util.Param("@url", Text(url)),
				Util.Param("@splocation", Text(spLocation)), Util.Param("@referrerId", referrerId), Util.Param("@alterEvent", alterEvent),
				Util.Param("@X", Text(x)), Util.Param("@Y", Text(y)), Util.Param("@value", Text(value)),
				Util.Param("@username", Text(userName)), Util.Param("@session", Text(session)), Util.Param("@browser", Text(browser)),
				Util.Param("@ip", Text(ip)), Util.Param("@P3", Text(p3)), Util.Param("@entityId", entityId), Util.Param("@entityType", entityType));
			return new EventLog(Convert.ToInt64(Convert.ToDecimal(id)));
		}

		/// <summary>
		/// Links the events of the period that are about no tree item (lost events) to the portal tree item with their
		/// url (splocation), now that the tree may hold it; the message says how many were linked.
		/// </summary>
		public static void FixLostEvents(DateTime from, DateTime to, out string message)
		{
			int fixedEvents = 0;
			foreach (string table in new string[] { "tab_event_log", "tab_temp_event_log" })
				fixedEvents += Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
					"UPDATE e SET entityId = t.id, entityType = t.entityType FROM " + table + " e INNER JOIN tab_sharepoint_tree t " +
					"ON e.splocation = t.url WHERE e.entityId IS NULL AND t.isDeleted = 0 AND e.timestamp >= @from AND e.timestamp <= @to",
					Util.Param("@from", from), Util.Param("@to", to));
			message = fixedEvents + " lost events were linked to the portal tree.";
		}

		private static string Text(string value)
		{
			return string.IsNullOrEmpty(value) ? null : value;
		}

		#endregion
	}
}
