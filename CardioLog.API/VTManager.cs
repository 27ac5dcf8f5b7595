using System;
using System.Collections;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A virtual tree (tab_vt_items): the report trees CARDIOLOG_REPORTS and CONTEXT_BASED, or a user's personal tree,
	/// with the connected user's permissions on each item. Its root, the folder "Reports", is made when the tree is first read.
	/// </summary>
	public class VTManager
	{
		#region Members

		private string m_TreeName;
		private string m_ConnectedUsername;
		private SharePointItem m_Root;
		private Hashtable m_ById;

		#endregion

		/// <summary>
		/// Loads the tree of the name (a tree or a user) as the connected user sees it.
		/// </summary>
		internal VTManager(string treeName, string connectedUsername)
		{
			m_TreeName = treeName;
			m_ConnectedUsername = connectedUsername;
			Load();
		}

		private void Load()
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT id, parentId, entityType, name, url, isTrial FROM tab_vt_items WHERE treeName = @treeName", Util.Param("@treeName", m_TreeName)).Tables[0];
			if (table.Rows.Count == 0)
			{
				Insert(Guid.NewGuid(), Guid.Empty, EntityType.Folder, "Reports", string.Empty, string.Empty);
				Load();
				return;
			}
			m_ById = new Hashtable();
			m_Root = null;
			foreach (DataRow row in table.Rows)
			{
				SharePointItem item = new SharePointItem(row, new VirtualTreePermissions(m_TreeName, m_ConnectedUsername, (Guid)row["id"]));
				m_ById[item.Id] = item;
			}
			foreach (SharePointItem item in m_ById.Values)
			{
				SharePointItem parent = (SharePointItem)m_ById[item.ParentId];
				if (parent != null)
					parent.AddChild(item);
				else if (item.ParentId == Guid.Empty)
					m_Root = item;
			}
		}

		private void Insert(Guid id, Guid parentId, EntityType type, string name, string url, string description)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_vt_items (id, treeName, parentId, entityType, name, url, description) VALUES (@id, @treeName, @parentId, @type, @name, @url, @description)",
				Util.Param("@id", id), Util.Param("@treeName", m_TreeName), Util.Param("@parentId", parentId == Guid.Empty ? (object)null : parentId),
				Util.Param("@type", type.Id), Util.Param("@name", name), Util.Param("@url", url), Util.Param("@description", description));
		}

		#region Props

		public SharePointItem Root
		{
			get { return m_Root; }
		}

		/// <summary>
		/// The item with the id, null when there is none.
		/// </summary>
		public SharePointItem this[Guid id]
		{
			get { return (SharePointItem)m_ById[id]; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Adds an item under the parent.
		/// </summary>
		public SharePointItem New(Guid id, EntityType type, string url, string name, SharePointItem parent)
		{
			Insert(id, parent.Id, type, name, url, string.Empty);
			Load();
			return this[id];
		}

		/// <summary>
		/// Adds an empty report with its page (the columns given) and schedule under the parent.
		/// </summary>
		public SharePointItem NewReport(Guid id, string description, string name, int columns, int scheduleType, SharePointItem parent)
		{
			Insert(id, parent.Id, EntityType.Report, name, string.Empty, description);
			CLPage.New(id, m_TreeName, EntityType.Report, columns, CLPage.SetPref("<prefs/>", "title", name));
			CLReport.Schedule(id, m_TreeName, scheduleType, DateTime.Now);
			Load();
			return this[id];
		}

		/// <summary>
		/// Deletes the item with the items under it, and their permissions.
		/// </summary>
		public void Delete(SharePointItem item)
		{
			foreach (SharePointItem child in item.ChildrenByField(new NameComparer()))
				Delete(child);
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_vt_items WHERE treeName = @treeName AND id = @id",
				Util.Param("@treeName", m_TreeName), Util.Param("@id", item.Id));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_vt_permissions WHERE treeName = @treeName AND entityId = @id",
				Util.Param("@treeName", m_TreeName), Util.Param("@id", item.Id));
			m_ById.Remove(item.Id);
		}

		/// <summary>
		/// Stores the item's Name and Url.
		/// </summary>
		public void Update(SharePointItem item)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "UPDATE tab_vt_items SET name = @name, url = @url WHERE treeName = @treeName AND id = @id",
				Util.Param("@name", item.Name), Util.Param("@url", item.Url), Util.Param("@treeName", m_TreeName), Util.Param("@id", item.Id));
		}

		/// <summary>
		/// Changes the report's name, description, columns and schedule.
		/// </summary>
		public SharePointItem EditReport(Guid id, string description, string name, int columns, int scheduleType)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "UPDATE tab_vt_items SET name = @name, description = @description WHERE treeName = @treeName AND id = @id",
				Util.Param("@name", name), Util.Param("@description", description), Util.Param("@treeName", m_TreeName), Util.Param("@id", id));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "UPDATE tab_pages SET numberOfColumns = @columns WHERE entityId = @id AND owner = @treeName",
				Util.Param("@columns", columns), Util.Param("@id", id), Util.Param("@treeName", m_TreeName));
			CLReport.Schedule(id, m_TreeName, scheduleType, DateTime.Now);
			Load();
			return this[id];
		}

		/// <summary>
		/// A new report under the parent of the destination tree with a copy of the source page (its columns unless
		/// columns is given) and its controls, the controls' prefs tags set to the values.
		/// </summary>
		private static SharePointItem CopyPage(Guid srcId, string srcOwner, EntityType srcType, string name, string description, int columns, int scheduleType,
			SharePointItem parent, VTManager dst, string[] tags, string[] values)
		{
			Guid id = Guid.NewGuid();
			CLPage source = new CLPage(srcId, srcOwner, srcType);
			dst.Insert(id, parent.Id, EntityType.Report, name, string.Empty, description);
			CLPage.New(id, dst.m_TreeName, EntityType.Report, columns < 0 ? source.NumberOfColumns : columns, source.Prefs);
			CLPage.CopyControls(srcId, srcOwner, id, dst.m_TreeName, tags, values);
			CLReport.Schedule(id, dst.m_TreeName, scheduleType, DateTime.Now);
			dst.Load();
			return dst[id];
		}

		/// <summary>
		/// A report from the template of the source tree ("DEFAULT") about the portal item, under the parent.
		/// </summary>
		public SharePointItem CopyTemplate(string srcTree, string dstTree, Guid templateId, string description, string name, int scheduleType,
			SharePointItem basedOnItem, string reserved1, string reserved2, SharePointItem parent, VTManager dst)
		{
			return CopyPage(templateId, srcTree, basedOnItem.Type, name, description, -1, scheduleType, parent, dst,
				new string[] { "entityId", "entityName" }, new string[] { "0:" + basedOnItem.Id, basedOnItem.FriendlyName });
		}

		/// <summary>
		/// A report copied from the page of an item of the connected user's tree, under the parent.
		/// </summary>
		public SharePointItem CopyItem(SharePointItem src, string connectedUser, string description, string name, int scheduleType, SharePointItem parent, VTManager dst)
		{
			return CopyPage(src.Id, connectedUser, src.Type, name, description, -1, scheduleType, parent, dst, null, null);
		}

		/// <summary>
		/// A copy of the report of this tree about another portal item (entityId, entityName), under the parent.
		/// </summary>
		public SharePointItem CopyReport(string reportId, string name, string url, int columns, int scheduleType, string entityName, string entityId,
			SharePointItem parent, VTManager dst)
		{
			SharePointItem report = CopyPage(new Guid(reportId), m_TreeName, EntityType.Report, name, string.Empty, columns, scheduleType, parent, dst,
				new string[] { "entityId", "entityName" }, new string[] { "0:" + entityId, entityName });
			report.Url = url;
			dst.Update(report);
			return report;
		}

		/// <summary>
		/// A report from the template about the sources (or user, category) and AD filters, for the time frame or the
		/// date range, under the parent.
		/// </summary>
		public SharePointItem CopyTemplateSetCustomDateRange(string srcTree, string dstTree, Guid templateId, string description, string name, int order,
			string srcEntityIds, string srcEntityNames, string srcEntityTrees, EntityType type, string userName, string userId, string adUserId, string adUserName,
			string adGroupId, string adGroupName, string categoryId, string categoryValueId, string categoryValue, string timeframe, string startDate,
			string endDate, string timeInterval, SharePointItem parent, VTManager dst)
		{
			SharePointItem report = CopyPage(templateId, srcTree, type, name, description, -1, 0, parent, dst,
				new string[] { "entityId", "entityName", "entityTree", "aduser", "adusername", "adgroup", "adgroupname", "timeframe", "timeframe_START", "timeframe_END", "timeinterval" },
				new string[] { srcEntityIds, srcEntityNames, srcEntityTrees, adUserId, adUserName, adGroupId, adGroupName, timeframe, startDate, endDate, timeInterval });
			if (categoryValueId != string.Empty)
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
					"UPDATE tab_controls_instances SET prefs = replace(prefs, '</prefs>', @category) WHERE controlInstanceId IN (SELECT controlInstanceId FROM tab_pages_controls WHERE entityId = @id AND owner = @owner)",
					Util.Param("@category", "<category value=\"" + categoryValueId + "\">" + System.Security.SecurityElement.Escape(categoryValue) + "</category></prefs>"),
					Util.Param("@id", report.Id), Util.Param("@owner", dst.m_TreeName));
			return report;
		}

		/// <summary>
		/// A copy of the report of this tree for the date range, under the parent of the destination tree.
		/// </summary>
		public SharePointItem CopyReportSetCustomDateRange(string reportId, string name, string description, int columns, int order, string startDate,
			string endDate, string timeInterval, SharePointItem parent, VTManager dst)
		{
			return CopyPage(new Guid(reportId), m_TreeName, EntityType.Report, name, description, columns, 0, parent, dst,
				new string[] { "timeframe", "timeframe_START", "timeframe_END", "timeinterval" }, new string[] { "0", startDate, endDate, timeInterval });
		}

		/// <summary>
		/// A copy of the report of this tree with the Report Center's filters (time frame, sources or URL, source type,
		/// AD users and groups) in its controls' prefs, under the folder of the destination tree.
		/// </summary>
		public SharePointItem CopyReportSetPreferences(string reportId, string reportName, string description, int numberOfColumns, int selectedGroup,
			string timeFrameStart, string timeFrameEnd, string timeFrameTitle, string timeInterval, string sourceId, string sourceName, string sourceTree,
			string sourceUrl, string adUserId, string adUserName, string adGroupId, string adGroupName, string sourceType, SharePointItem destFolder, VTManager destTree)
		{
			return CopyPage(new Guid(reportId), m_TreeName, EntityType.Report, reportName, description, numberOfColumns, 0, destFolder, destTree,
				new string[] { "timeframe_START", "timeframe_END", "timeframe_TITLE", "timeinterval", "entityId", "entityName", "entityTree", "entityUrl",
					"aduser", "adusername", "adgroup", "adgroupname", "customparam0" },
				new string[] { timeFrameStart, timeFrameEnd, timeFrameTitle, timeInterval, sourceId, sourceName, sourceTree, sourceId.ToLower() == "static" ? sourceUrl : string.Empty,
					adUserId, adUserName, adGroupId, adGroupName, sourceType });
		}

		#endregion
	}
}
