using System;
using System.Collections.Generic;
using System.Data;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// A monitored source: a site (url) whose processed events the diagnostics watch against its threshold, a row of
	/// tab_monitored_sources keyed by url.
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
		/// Loads the source; throws when it is not there.
		/// </summary>
		public MonitoredSources(string url)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT url, title, threshold FROM tab_monitored_sources WHERE url = @url", Util.Param("@url", url)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Monitored source " + url + " does not exist");
			Load(table.Rows[0]);
		}

		private MonitoredSources(DataRow row)
		{
			Load(row);
		}

		private void Load(DataRow row)
		{
			m_Url = (string)row["url"];
			m_Title = row["title"] == DBNull.Value ? string.Empty : (string)row["title"];
			m_Threshold = Convert.ToInt32(row["threshold"]);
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
		/// The least number of events processed in the period for the source to be OK.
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
		/// Adds a source; a url already there fails with SqlException 2627.
		/// </summary>
		public static void New(string url, string title, int threshold)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_monitored_sources (url, title, threshold) VALUES (@url, @title, @threshold)",
				Util.Param("@url", url), Util.Param("@title", title), Util.Param("@threshold", threshold));
		}

		/// <summary>
		/// All sources, one table with the columns url, title and threshold.
		/// </summary>
		public static DataSet Dataset()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT url, title, threshold FROM tab_monitored_sources ORDER BY url");
		}

		public static MonitoredSources[] All()
		{
			List<MonitoredSources> all = new List<MonitoredSources>();
			foreach (DataRow row in Dataset().Tables[0].Rows)
				all.Add(new MonitoredSources(row));
			return all.ToArray();
		}

		/// <summary>
		/// A WHERE condition on the events' url matching the events outside every monitored source, "" when there is none.
		/// </summary>
		public static string GetMonitoredSourcesFilter()
		{
			List<string> conditions = new List<string>();
			foreach (MonitoredSources source in All())
				conditions.Add("url LIKE '" + source.Url.Replace("'", "''") + "%'");
			return conditions.Count == 0 ? string.Empty : "NOT (" + string.Join(" OR ", conditions.ToArray()) + ")";
		}

		#endregion
	}
}
