using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A predefined report a rule of type SpecialReport can stand for (tab_special_reports).
	/// </summary>
	public class SpecialReports
	{
		#region Members

		private int m_Id;
		private string m_Description;

		#endregion

		private SpecialReports(DataRow row)
		{
			m_Id = Convert.ToInt32(row["specialReportId"]);
			m_Description = row["description"].ToString();
		}

		#region Props

		public int Id
		{
			get { return m_Id; }
		}

		public string Description
		{
			get { return m_Description; }
		}

		#endregion

		/// <summary>
		/// Every special report, by id.
		/// </summary>
		public static SpecialReports[] GetAllSpecialReports()
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT specialReportId, description FROM tab_special_reports ORDER BY specialReportId").Tables[0];
			SpecialReports[] reports = new SpecialReports[table.Rows.Count];
			for (int i = 0; i < reports.Length; i++)
				reports[i] = new SpecialReports(table.Rows[i]);
			return reports;
		}
	}
}
