using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A report of a report tree. Only what the control catalogue's service calls is here; the reports' part owns the rest.
	/// </summary>
	public class CLReport
	{
		/// <summary>
		/// The ids of the tree's scheduled reports whose next run is due (tab_reports_schedule).
		/// </summary>
		public static Guid[] DueReportItems(string treeName)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT reportId FROM tab_reports_schedule WHERE treeName = @treeName AND nextRun <= getdate() ORDER BY nextRun",
				Util.Param("@treeName", treeName)).Tables[0];
			Guid[] ids = new Guid[table.Rows.Count];
			for (int i = 0; i < ids.Length; i++)
				ids[i] = new Guid(table.Rows[i]["reportId"].ToString());
			return ids;
		}
	}
}
