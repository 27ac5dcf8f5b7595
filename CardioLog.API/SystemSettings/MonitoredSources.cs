using System.Data;
using System.Text;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// A monitored source (a row of tab_monitored_sources keyed by url): a site whose events are processed, with the
	/// least number of events per period the diagnostics expect from it.
	/// </summary>
	public class MonitoredSources
	{
		#region Members

		private string m_Url;
		private string m_Title;
		private int m_Threshold;

		#endregion

		#region Ctor

		/// <summary>
		/// Loads the source with the url.
		/// </summary>
		public MonitoredSources(string url)
			: this(Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT url, title, threshold FROM tab_monitored_sources WHERE url = @url", Util.Param("@url", url)).Tables[0].Rows[0])
		{
		}

		private MonitoredSources(DataRow row)
		{
			m_Url = (string)row["url"];
			m_Title = row["title"] as string;
			m_Threshold = System.Convert.ToInt32(row["threshold"]);
		}

		#endregion

		#region Props

		public string Url
		{
			get { return m_Url; }
		}

		public string Title
		{
			get { return m_Title; }
			set { m_Title = value; }
		}

		/// <summary>
		/// The least number of events expected per period.
		/// </summary>
		public int Threshold
		{
			get { return m_Threshold; }
			set { m_Threshold = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stores Title and Threshold.
		/// </summary>
		public void Update()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_monitored_sources SET title = @title, threshold = @threshold WHERE url = @url",
				Util.Param("@title", m_Title), Util.Param("@threshold", m_Threshold), Util.Param("@url", m_Url));
		}

		public void Delete()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_monitored_sources WHERE url = @url", Util.Param("@url", m_Url));
		}

		/// <summary>
		/// Adds a source; a SqlException numbered 2627 when the url is there already.
		/// </summary>
		public static void New(string url, string title, int threshold)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_monitored_sources (url, title, threshold) VALUES (@url, @title, @threshold)",
				Util.Param("@url", url), Util.Param("@title", title), Util.Param("@threshold", threshold));
		}

		/// <summary>
		/// All sources: one table with the columns url, title and threshold.
		/// </summary>
		public static DataSet Dataset()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT url, title, threshold FROM tab_monitored_sources ORDER BY url");
		}

		public static MonitoredSources[] All()
		{
			DataRowCollection rows = Dataset().Tables[0].Rows;
			MonitoredSources[] sources = new MonitoredSources[rows.Count];
			for (int i = 0; i < rows.Count; i++)
				sources[i] = new MonitoredSources(rows[i]);
			return sources;
		}

		/// <summary>
		/// A T-SQL condition, in parentheses, on the event column url that matches the events of pages under none of
		/// the sources; "" when there are no sources (then every source is processed).
		/// </summary>
		public static string GetMonitoredSourcesFilter()
		{
			StringBuilder filter = new StringBuilder();
			foreach (MonitoredSources source in All())
				filter.Append(filter.Length == 0 ? "(" : " AND ").Append("url NOT LIKE N'").Append(source.Url.Replace("'", "''")).Append("%'");
			return filter.Length == 0 ? string.Empty : filter.Append(")").ToString();
		}

		#endregion
	}
}
