using System;
using System.Data;
using System.Xml;

namespace CardioLog.API
{
	/// <summary>
	/// A rule of a control as the data engine runs it: what it counts (event type, user and entity log methods, entity
	/// info, its prefs) and, set by the caller for each request, its window, title, series and user filter.
	/// </summary>
	public class Rule
	{
		/// <summary>
		/// How a rule's values are shown (ruleType).
		/// </summary>
		public enum RuleTypes
		{
			BasicRule = 0,
			ExtendedRule = 1,
			SpecialReport = 2
		}

		#region Members

		private int m_RuleId;
		private RuleTypes m_Type;
		private int m_EventType;
		private int m_EntityLogMethod;
		private string m_EntityInfo;
		private XmlDocument m_Prefs = new XmlDocument();
		private string m_Title;
		private bool m_IsActive = true;
		private DateTime m_StartTime;
		private DateTime m_EndTime;
		private bool m_Dual;
		private string m_SeriesType = "Column";
		private bool m_Cached;
		private UserLogMethod m_UserLogMethod;
		private string m_UserInfo = string.Empty;

		#endregion

		#region Ctor

		/// <summary>
		/// A rule from a row of Catalog.GetControlRules.
		/// </summary>
		public Rule(DataRow row)
		{
			m_RuleId = Convert.ToInt32(row["ruleId"]);
			m_Type = (RuleTypes)Convert.ToInt32(row["ruleType"]);
			m_EventType = Convert.ToInt32(row["eventType"]);
			m_UserLogMethod = (UserLogMethod)Convert.ToInt32(row["userLogMethod"]);
			m_EntityLogMethod = Convert.ToInt32(row["entityLogMethod"]);
			m_EntityInfo = row["entityInfo"].ToString();
			m_Title = row["title"].ToString();
			string prefs = row["prefs"].ToString();
			m_Prefs.LoadXml(prefs.Equals(string.Empty) ? "<prefs/>" : prefs);
		}

		#endregion

		#region Props

		public int RuleId
		{
			get { return m_RuleId; }
		}

		public RuleTypes Type
		{
			get { return m_Type; }
		}

		public int EventType
		{
			get { return m_EventType; }
		}

		/// <summary>
		/// 0: the events at and under the entities' URLs; 1: the events at the URLs themselves.
		/// </summary>
		public int EntityLogMethod
		{
			get { return m_EntityLogMethod; }
		}

		/// <summary>
		/// A URL the rule's events must be at or under (empty: any).
		/// </summary>
		public string EntityInfo
		{
			get { return m_EntityInfo; }
		}

		public string Title
		{
			get { return m_Title; }
			set { m_Title = value; }
		}

		public bool IsActive
		{
			get { return m_IsActive; }
			set { m_IsActive = value; }
		}

		public DateTime StartTime
		{
			get { return m_StartTime; }
			set { m_StartTime = value; }
		}

		public DateTime EndTime
		{
			get { return m_EndTime; }
			set { m_EndTime = value; }
		}

		public bool Dual
		{
			get { return m_Dual; }
			set { m_Dual = value; }
		}

		public string SeriesType
		{
			get { return m_SeriesType; }
			set { m_SeriesType = value; }
		}

		public bool Cached
		{
			get { return m_Cached; }
			set { m_Cached = value; }
		}

		public UserLogMethod UserLogMethod
		{
			get { return m_UserLogMethod; }
			set { m_UserLogMethod = value; }
		}

		/// <summary>
		/// The user filter: "adusers:&lt;account&gt;;adgroups:&lt;group&gt;;categories:&lt;valueId,...&gt;;".
		/// </summary>
		public string UserInfo
		{
			get { return m_UserInfo; }
			set { m_UserInfo = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The value of the rule's pref key (an element of its prefs), empty when it is not there.
		/// </summary>
		public string Pref(string key)
		{
			return Pref(key, string.Empty);
		}

		public string Pref(string key, string defaultValue)
		{
			XmlNode node = m_Prefs.SelectSingleNode("//" + key);
			return node == null ? defaultValue : node.InnerText;
		}

		#endregion
	}
}
