using System;
using System.Collections;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// The page views of this month and the two before it, from the page-view events, against the licensed monthly quota.
	/// </summary>
	public class PageViewsQuota
	{
		#region Members

		private Hashtable m_PageViewsByMonth = new Hashtable();
		private string m_QueryDate;
		private string m_ThisMonth;
		private int m_Quota;

		#endregion

		#region Ctor

		/// <summary>
		/// Counts the page views (events of type 0 with a location) per month from two months before monthFloor up to queryDate.
		/// </summary>
		public PageViewsQuota(DateTime monthFloor, DateTime queryDate)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT datepart(year, timestamp) _year, datepart(month, timestamp) _month, count(1) _count FROM tab_event_log " +
				"WHERE timestamp >= @from AND timestamp <= @to AND eventtype = 0 AND splocation LIKE '_%' " +
				"GROUP BY datepart(year, timestamp), datepart(month, timestamp)",
				Util.Param("@from", monthFloor.AddMonths(-2)), Util.Param("@to", queryDate)).Tables[0];
			foreach (DataRow row in table.Rows)
				m_PageViewsByMonth[row["_year"].ToString() + Util.ConvertToDoubleDigit(row["_month"].ToString())] = Convert.ToInt32(row["_count"]);
			m_ThisMonth = Util.GetYearMonth(monthFloor);
			if (!m_PageViewsByMonth.ContainsKey(m_ThisMonth))
				m_PageViewsByMonth[m_ThisMonth] = 0;
			m_Quota = ProductLicense.ProductFeatures.PageViewsQuota;
			m_QueryDate = Crypto.Encrypt(Util.GetYearMonth(queryDate) + Util.ConvertToDoubleDigit(queryDate.Day.ToString()));
		}

		#endregion

		#region Props

		/// <summary>
		/// Page views per month, keyed "yyyyMM".
		/// </summary>
		public Hashtable PageViewsByMonth
		{
			get { return m_PageViewsByMonth; }
		}

		/// <summary>
		/// The day the views were counted, "yyyyMMdd" encrypted with Crypto.
		/// </summary>
		public string QueryDate
		{
			get { return m_QueryDate; }
		}

		private int PageViewsThisMonth
		{
			get { return (int)m_PageViewsByMonth[m_ThisMonth]; }
		}

		/// <summary>
		/// This month's page views in percent of the quota (0 without a quota).
		/// </summary>
		public int PageViewsThisMonthPercentage
		{
			get { return m_Quota > 0 ? (int)((long)PageViewsThisMonth * 100 / m_Quota) : 0; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The licensed monthly page views.
		/// </summary>
		public int GetQuota()
		{
			return m_Quota;
		}

		/// <summary>
		/// Whether this month's page views are over the quota.
		/// </summary>
		public bool IsQuotaExceededThisMonth()
		{
			return m_Quota < PageViewsThisMonth;
		}

		/// <summary>
		/// Whether this month's page views with 30% more would be over the quota.
		/// </summary>
		public bool IsQuotaAlmostExceededThisMonth()
		{
			return m_Quota < PageViewsThisMonth * 1.3;
		}

		#endregion
	}
}
