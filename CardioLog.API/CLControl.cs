using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace CardioLog.API
{
	/// <summary>
	/// A control placed on a page (a row of tab_controls_instances): its catalogue control, its own prefs and the
	/// control's rules, and the data its rules count.
	/// </summary>
	public class CLControl
	{
		#region Members

		private int m_Id;
		private string m_Prefs;
		private string m_Title;
		private string m_Type;
		private string m_ViewerType;
		private Rule[] m_Rules;
		private DataTable m_RuleRows;

		#endregion

		#region Ctor

		/// <summary>
		/// Loads the control instance with its rules; throws when it is not there.
		/// </summary>
		public CLControl(int id)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT i.controlId, i.prefs AS instancePrefs, c.prefs, c.title, c.controlType, c.viewerType FROM tab_controls_instances i " +
				"INNER JOIN tab_controls c ON c.controlId = i.controlId WHERE i.controlInstanceId = @id", Util.Param("@id", id)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Control " + id + " does not exist");
			DataRow row = table.Rows[0];
			m_Id = id;
			m_Prefs = row["instancePrefs"] == DBNull.Value ? row["prefs"].ToString() : row["instancePrefs"].ToString();
			m_Title = row["title"].ToString();
			m_Type = row["controlType"].ToString();
			m_ViewerType = row["viewerType"].ToString();
			m_RuleRows = Catalog.GetControlRules(Convert.ToInt32(row["controlId"])).Tables[0];
			LoadRules();
		}

		/// <summary>
		/// Builds the rules with the time frame of the instance's prefs (as the reports write it) in the rules' own prefs:
		/// a range (timeframe_START, timeframe_END) as timeFrame 7 (TIMEINTERVAL) with timeFrame_start and timeFrame_end,
		/// else the timeframe code as timeFrame (0, a custom range, has its dates); timeinterval as timeInterval, ticks as
		/// the unit they span.
		/// </summary>
		private void LoadRules()
		{
			string start = CLPage.GetPref(m_Prefs, "timeframe_START");
			string timeFrame = start.Equals(string.Empty) ? CLPage.GetPref(m_Prefs, "timeframe") : ((int)PeriodType.TIMEINTERVAL).ToString();
			string[] names = { "timeFrame", "timeFrame_start", "timeFrame_end", "timeInterval" };
			string[] values = { timeFrame.Equals("0") ? string.Empty : timeFrame, start, start.Equals(string.Empty) ? string.Empty : CLPage.GetPref(m_Prefs, "timeframe_END"),
				IntervalCode(CLPage.GetPref(m_Prefs, "timeinterval")) };
			DataTable rules = m_RuleRows.Copy();
			m_Rules = new Rule[rules.Rows.Count];
			for (int i = 0; i < m_Rules.Length; i++)
			{
				for (int j = 0; j < names.Length; j++)
					if (!values[j].Equals(string.Empty))
						rules.Rows[i]["prefs"] = CLPage.SetPref(rules.Rows[i]["prefs"].ToString(), names[j], values[j]);
				m_Rules[i] = new Rule(rules.Rows[i]);
			}
		}

		/// <summary>
		/// A timeinterval pref as a rule's timeInterval code: a code as it is, ticks (the Report Center's form) as the unit
		/// they span.
		/// </summary>
		private static string IntervalCode(string interval)
		{
			long ticks = interval.Equals(string.Empty) ? 0 : Convert.ToInt64(interval);
			if (Math.Abs(ticks) <= (long)PeriodType.MINUTE)
				return interval;
			return ((int)(ticks < TimeSpan.TicksPerHour ? PeriodType.MINUTE : ticks < TimeSpan.TicksPerDay ? PeriodType.HOURLY :
				ticks < 7 * TimeSpan.TicksPerDay ? PeriodType.DAILY : ticks < 28 * TimeSpan.TicksPerDay ? PeriodType.WEEKLY : PeriodType.MONTHLY)).ToString();
		}

		#endregion

		#region Props

		/// <summary>
		/// The instance's prefs (a &lt;prefs&gt; document); setting it changes the copy in memory until Update, and the
		/// rules' time frame.
		/// </summary>
		public string Prefs
		{
			get { return m_Prefs; }
			set
			{
				m_Prefs = value;
				LoadRules();
			}
		}

		public string Title
		{
			get { return m_Title; }
		}

		/// <summary>
		/// report, graph, details or meter.
		/// </summary>
		public string Type
		{
			get { return m_Type; }
		}

		public string ViewerType
		{
			get { return m_ViewerType; }
		}

		public Rule[] Rules
		{
			get { return m_Rules; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stores Prefs.
		/// </summary>
		public void Update()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_controls_instances SET prefs = @prefs WHERE controlInstanceId = @id", Util.Param("@prefs", m_Prefs), Util.Param("@id", m_Id));
		}

		/// <summary>
		/// One DataSet per active rule, in order: the rule's events in its window (StartTime..EndTime) counted per bucket
		/// of its timeInterval, Tables[0] with columns startTime (DateTime) and count (int), filtered by the rule's event
		/// type, entity info and users filter (directory users and groups by id, a group by its members) and by the
		/// entities (URLs at or under them, or the URLs themselves for entity log method 1; ids when no URL is known),
		/// discarded entities left out.
		/// </summary>
		public ArrayList ResultDatasets(Rule[] rules, string username, NavigatorType navType, Guid[] entityIds, string[] entityUrls,
			Guid[] discardedEntityIds, string[] unknown)
		{
			ArrayList result = new ArrayList();
			foreach (Rule rule in rules)
			{
				if (!rule.IsActive)
					continue;
				List<SqlParameter> parameters = new List<SqlParameter>();
				StringBuilder sql = new StringBuilder("SELECT timestamp, username FROM tab_event_log WHERE eventtype = @eventType AND timestamp >= @start AND timestamp <= @end");
				parameters.Add(Util.Param("@eventType", rule.EventType));
				parameters.Add(Util.Param("@start", rule.StartTime));
				parameters.Add(Util.Param("@end", rule.EndTime));
				if (!rule.EntityInfo.Equals(string.Empty))
				{
					sql.Append(" AND splocation LIKE @entityInfo");
					parameters.Add(Util.Param("@entityInfo", rule.EntityInfo + "%"));
				}
				string entities = string.Empty;
				for (int i = 0; i < entityUrls.Length; i++)
				{
					if (entityUrls[i] == null || entityUrls[i].Equals(string.Empty))
						continue;
					entities += (entities.Length > 0 ? " OR " : string.Empty) + "splocation " + (rule.EntityLogMethod == 1 ? "=" : "LIKE") + " @url" + i;
					parameters.Add(Util.Param("@url" + i, entityUrls[i] + (rule.EntityLogMethod == 1 ? string.Empty : "%")));
				}
				if (entities.Length == 0)
				{
					for (int i = 0; i < entityIds.Length; i++)
					{
						if (entityIds[i] == Guid.Empty)
							continue;
						entities += (entities.Length > 0 ? " OR " : string.Empty) + "entityId = @entity" + i;
						parameters.Add(Util.Param("@entity" + i, entityIds[i]));
					}
				}
				if (entities.Length > 0)
					sql.Append(" AND (" + entities + ")");
				for (int i = 0; i < discardedEntityIds.Length; i++)
				{
					sql.Append(" AND (entityId IS NULL OR entityId <> @discarded" + i + ")");
					parameters.Add(Util.Param("@discarded" + i, discardedEntityIds[i]));
				}
				// the users filter: the chosen directory users and the members of the chosen groups (their tab_users and
				// tab_groups ids, comma-separated), each one counted; "static" (a report without the filter) is no id
				string members = string.Empty;
				string[] filters = { "adusers", "adgroups" };
				string[] conditions = { "userId = {0}", "userId IN (SELECT userId FROM tab_users_groups WHERE groupId = {0})" };
				for (int f = 0; f < filters.Length; f++)
					foreach (string value in Regex.Match(rule.UserInfo, filters[f] + ":([^;]*);").Groups[1].Value.Split(','))
					{
						int id;
						if (!int.TryParse(value, out id))
							continue;
						string name = "@member" + parameters.Count;
						members += (members.Length > 0 ? " OR " : string.Empty) + string.Format(conditions[f], name);
						parameters.Add(Util.Param(name, id));
					}
				if (members.Length > 0)
					sql.Append(" AND username IN (SELECT userAccountName FROM tab_users WHERE " + members + ")");
				string categories = Regex.Match(rule.UserInfo, "categories:([^;]*);").Groups[1].Value;
				if (!categories.Equals(string.Empty))
				{
					string[] values = categories.Split(',');
					for (int i = 0; i < values.Length; i++)
					{
						sql.Append(" AND username IN (SELECT userName FROM tab_category_values_users WHERE valueId = @category" + i + ")");
						parameters.Add(Util.Param("@category" + i, Convert.ToInt32(values[i])));
					}
				}
				if (Util.DebugMode)
					Util.AddTrace(sql.ToString());
				DataTable events = Util.ExecuteDataSet(SQLSessionManager.Open(), CommandType.Text, sql.ToString(), parameters.ToArray()).Tables[0];
				result.Add(Count(events, Types.GetTimeInterval(Convert.ToInt64(rule.Pref("timeInterval", rule.Pref("timeFrame", "2")))), rule.UserLogMethod));
			}
			return result;
		}

		/// <summary>
		/// The events counted per bucket of the unit (each user once per bucket for UNIQUE), in time order.
		/// </summary>
		private static DataSet Count(DataTable events, PeriodType unit, UserLogMethod method)
		{
			SortedDictionary<DateTime, HashSet<string>> users = new SortedDictionary<DateTime, HashSet<string>>();
			SortedDictionary<DateTime, int> counts = new SortedDictionary<DateTime, int>();
			foreach (DataRow row in events.Rows)
			{
				DateTime bucket = Bucket(Convert.ToDateTime(row["timestamp"]), unit);
				if (!counts.ContainsKey(bucket))
				{
					counts[bucket] = 0;
					users[bucket] = new HashSet<string>();
				}
				if (method != UserLogMethod.UNIQUE || users[bucket].Add(row["username"].ToString()))
					counts[bucket]++;
			}
			DataSet ds = new DataSet();
			DataTable table = ds.Tables.Add();
			table.Columns.Add("startTime", typeof(DateTime));
			table.Columns.Add("count", typeof(int));
			foreach (KeyValuePair<DateTime, int> count in counts)
				table.Rows.Add(count.Key, count.Value);
			return ds;
		}

		/// <summary>
		/// The start of the unit's bucket the time falls in (weeks start on Sunday).
		/// </summary>
		private static DateTime Bucket(DateTime time, PeriodType unit)
		{
			switch (unit)
			{
				case PeriodType.MINUTE:
					return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
				case PeriodType.HOURLY:
					return new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0);
				case PeriodType.WEEKLY:
					return time.Date.AddDays(-(int)time.DayOfWeek);
				case PeriodType.MONTHLY:
					return new DateTime(time.Year, time.Month, 1);
				case PeriodType.QUARTERLY:
					return new DateTime(time.Year, time.Month - (time.Month - 1) % 3, 1);
				case PeriodType.YEARLY:
					return new DateTime(time.Year, 1, 1);
				default:
					return time.Date;
			}
		}

		#endregion
	}
}
