using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Xml;

namespace CardioLog.API
{
	/// <summary>
	/// Loads the portal tree file the OMAgent handler writes (LogFilesPath + OMAgent/XmlTreeFileName, nested
	/// &lt;item&gt; elements) into tab_sharepoint_tree: items keep their id per url, new ones get one, and those no
	/// longer in the file are marked deleted.
	/// </summary>
	public class OMLoader
	{
		public OMLoader()
		{
		}

		#region Methods

		/// <summary>
		/// Reads the tree file into tab_sharepoint_tree_load; throws when an adaptor wrote an error into it.
		/// </summary>
		public void LoadXmlToDB()
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(new GlobalSettings("Maintenance", "LogFilesPath").Value.Trim() + new GlobalSettings("OMAgent", "XmlTreeFileName").Value.Trim());
			XmlNode error = doc.SelectSingleNode("//error");
			if (error != null)
				throw new ApplicationException("The portal tree has an error: " + error.InnerText);

			Hashtable ids = new Hashtable(StringComparer.OrdinalIgnoreCase);
			foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, "SELECT id, url FROM tab_sharepoint_tree").Tables[0].Rows)
				ids[row["url"].ToString()] = row["id"];

			DataTable load = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, "SELECT * FROM tab_sharepoint_tree_load WHERE 1 = 0").Tables[0];
			AddItems(doc.SelectNodes("/tree/item"), null, ids, new Hashtable(StringComparer.OrdinalIgnoreCase), load);

			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_sharepoint_tree_load");
			using (SqlBulkCopy bulkCopy = new SqlBulkCopy(Util.ConnectionString))
			{
				bulkCopy.DestinationTableName = "tab_sharepoint_tree_load";
				bulkCopy.BulkCopyTimeout = Util.SQLCommandLoaderTimeout;
				foreach (DataColumn column in load.Columns)
					bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
				bulkCopy.WriteToServer(load);
			}
		}

		private static void AddItems(XmlNodeList items, object parentId, Hashtable ids, Hashtable loaded, DataTable load)
		{
			foreach (XmlNode item in items)
			{
				string url = Text(item, "url");
				bool dup = loaded.ContainsKey(url);
				object id = ids[url] ?? Guid.NewGuid();
				ids[url] = id;
				loaded[url] = null;
				load.Rows.Add(id, parentId ?? DBNull.Value, url, Text(item, "title"), short.Parse(Text(item, "entitytype")),
					Text(item, "template"), Text(item, "owner"), Text(item, "version"), Date(item, "created"), Date(item, "modified"), dup);
				AddItems(item.SelectNodes("items/item"), id, ids, loaded, load);
			}
		}

		private static string Text(XmlNode item, string name)
		{
			XmlNode node = item.SelectSingleNode(name);
			return node == null ? null : node.InnerText;
		}

		private static object Date(XmlNode item, string name)
		{
			DateTime date;
			return DateTime.TryParse(Text(item, name), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date) ? (object)date : DBNull.Value;
		}

		/// <summary>
		/// The urls the loaded file holds more than once (only their first item is kept), one a line.
		/// </summary>
		public string GetDupUrls()
		{
			StringBuilder urls = new StringBuilder("Duplicate urls:");
			foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT DISTINCT url FROM tab_sharepoint_tree_load WHERE dup = 1").Tables[0].Rows)
				urls.Append(Environment.NewLine + row["url"]);
			return urls.ToString();
		}

		/// <summary>
		/// Shrinks the database's transaction log file; the message says how it went.
		/// </summary>
		public void ShrinkLogFile(out string message)
		{
			try
			{
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DBCC SHRINKFILE (2)", Util.SQLCommandTimeout);
				message = "Shrink SQL Log File: Success";
			}
			catch (SqlException ex)
			{
				message = "Shrink SQL Log File: " + ex.Message;
			}
		}

		/// <summary>
		/// Merges the loaded file into tab_sharepoint_tree and marks the tree as updated for the programs that hold it.
		/// </summary>
		public void UpdateTree()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.StoredProcedure, "stp_sharepoint_tree_update", Util.SQLCommandPersistTimeout);
			GlobalSettings.Set("OMAgent", "TreeUpdated", DateTime.Now.ToString("o"));
		}

		/// <summary>
		/// Records how many items of each entity type the portal tree holds now (tab_sharepoint_tree_inventory).
		/// </summary>
		public void SendInventoryEvents()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_sharepoint_tree_inventory (entityType, items) SELECT entityType, count(*) FROM tab_sharepoint_tree WHERE isDeleted = 0 GROUP BY entityType");
		}

		/// <summary>
		/// The urls of the items still in the tree whose parent is deleted or missing (lost branches), one a line.
		/// </summary>
		public string CheckTree()
		{
			StringBuilder urls = new StringBuilder("Lost branches:");
			foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT url FROM tab_sharepoint_tree WHERE isDeleted = 0 AND parentId IS NOT NULL AND parentId NOT IN (SELECT id FROM tab_sharepoint_tree WHERE isDeleted = 0)").Tables[0].Rows)
				urls.Append(Environment.NewLine + row["url"]);
			return urls.ToString();
		}

		#endregion
	}
}
