using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;

namespace CardioLog.API
{
	/// <summary>
	/// Loads the categories file the CategoryAgent handler writes (LogFilesPath + CategoryAgent/XmlTreeFileName: the
	/// sources' &lt;item&gt; elements, each a userName and its categories/categoryValue pairs of categoryName and
	/// categoryValue) into the user categories (tab_categories, tab_category_values, tab_category_values_users).
	/// </summary>
	public class CategoryManagerXml
	{
		public CategoryManagerXml()
		{
		}

		#region Methods

		/// <summary>
		/// Adds the categories and values met for the first time and replaces the memberships of every user in the file;
		/// returns how many users and values were loaded.
		/// </summary>
		public string Persist()
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(new GlobalSettings("Maintenance", "LogFilesPath").Value.Trim() + new GlobalSettings("CategoryAgent", "XmlTreeFileName").Value.Trim());

			DataTable load = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, "SELECT userName, categoryName, valueName FROM tab_category_values_load WHERE 1 = 0").Tables[0];
			XmlNodeList items = doc.SelectNodes("//item[userName]");
			foreach (XmlNode item in items)
				foreach (XmlNode pair in item.SelectNodes("categories/categoryValue"))
					load.Rows.Add(item["userName"].InnerText.Trim(), pair["categoryName"].InnerText.Trim(), pair["categoryValue"].InnerText.Trim());

			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_category_values_load");
			using (SqlBulkCopy bulkCopy = new SqlBulkCopy(Util.ConnectionString))
			{
				bulkCopy.DestinationTableName = "tab_category_values_load";
				bulkCopy.BulkCopyTimeout = Util.SQLCommandLoaderTimeout;
				foreach (DataColumn column in load.Columns)
					bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
				bulkCopy.WriteToServer(load);
			}
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.StoredProcedure, "stp_category_values_persist", Util.SQLCommandPersistTimeout);
			return items.Count + " users' categories loaded (" + load.Rows.Count + " values).";
		}

		#endregion
	}
}
