using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A report made from a template or a report for a source, user or date range (tab_context_based_reports); the
	/// report itself is in the CONTEXT_BASED tree.
	/// </summary>
	public class ContextBasedReports
	{
		#region Members

		private Guid m_ReportId;
		private Guid m_TemplateId;
		private Guid m_EntityId;
		private string m_UserName;
		private string m_Prefs;

		#endregion

		private ContextBasedReports(DataRow row)
		{
			m_ReportId = (Guid)row["reportId"];
			m_TemplateId = (Guid)row["templateId"];
			m_EntityId = (Guid)row["entityId"];
			m_UserName = row["userName"].ToString();
			m_Prefs = row["prefs"].ToString();
		}

		#region Props

		public Guid ReportId
		{
			get { return m_ReportId; }
		}

		/// <summary>
		/// The template or report it was made from.
		/// </summary>
		public Guid TemplateId
		{
			get { return m_TemplateId; }
		}

		/// <summary>
		/// The portal item it is about (Guid.Empty for a date range of a report).
		/// </summary>
		public Guid EntityId
		{
			get { return m_EntityId; }
		}

		public string UserName
		{
			get { return m_UserName; }
		}

		/// <summary>
		/// &lt;prefs&gt; with timeframe, timeInterval, categories, AD filters and sources.
		/// </summary>
		public string Prefs
		{
			get { return m_Prefs; }
		}

		#endregion

		#region Methods

		private static DataRow[] Select(string where, params System.Data.SqlClient.SqlParameter[] parameters)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT reportId, templateId, entityId, userName, prefs FROM tab_context_based_reports WHERE " + where, parameters).Tables[0].Select();
		}

		/// <summary>
		/// The context report with the id, null when there is none.
		/// </summary>
		public static ContextBasedReports GetById(Guid reportId)
		{
			DataRow[] rows = Select("reportId = @reportId", Util.Param("@reportId", reportId));
			return rows.Length == 0 ? null : new ContextBasedReports(rows[0]);
		}

		/// <summary>
		/// A context report made from the template for the item and user with the time frame and interval (and the same
		/// prefs when prefs are given), null when there is none.
		/// </summary>
		public static ContextBasedReports Find(Guid templateId, Guid entityId, string timeframe, string timeInterval, string userName, string prefs)
		{
			DataRow[] rows = Select("templateId = @templateId AND entityId = @entityId AND isnull(userName, '') = @userName",
				Util.Param("@templateId", templateId), Util.Param("@entityId", entityId), Util.Param("@userName", userName));
			foreach (DataRow row in rows)
			{
				string rowPrefs = row["prefs"].ToString();
				if (Util.GetTextNode(rowPrefs, "//timeframe") == timeframe && Util.GetTextNode(rowPrefs, "//timeInterval") == timeInterval
					&& (prefs == string.Empty || prefs == rowPrefs))
					return new ContextBasedReports(row);
			}
			return null;
		}

		/// <summary>
		/// Stores a context report.
		/// </summary>
		public static void New(Guid reportId, Guid templateId, Guid entityId, string userName, string description, string prefs)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_context_based_reports (reportId, templateId, entityId, userName, description, prefs) VALUES (@reportId, @templateId, @entityId, @userName, @description, @prefs)",
				Util.Param("@reportId", reportId), Util.Param("@templateId", templateId), Util.Param("@entityId", entityId),
				Util.Param("@userName", userName), Util.Param("@description", description), Util.Param("@prefs", prefs));
		}

		/// <summary>
		/// Forgets the context reports made from the template or report.
		/// </summary>
		public static void DeleteByTemplateId(Guid templateId)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_context_based_reports WHERE templateId = @templateId",
				Util.Param("@templateId", templateId));
		}

		#endregion
	}
}
