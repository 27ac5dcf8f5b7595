using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// The report-control catalogue: folders (type 0) and controls (type 1) in tab_controls, placed under their parents
	/// (0 = top) by tab_controls_tree; a control may sit in several folders.
	/// </summary>
	public static class Catalog
	{
		#region Queries

		internal const string EntriesSql = "SELECT c.controlId, t.parentId, c.type, c.title, c.description, t.[order], t.hide, " +
			"c.controlType, c.viewerType, c.prefs, c.reportPrefs FROM tab_controls c INNER JOIN tab_controls_tree t ON t.controlId = c.controlId ";

		#endregion

		#region Methods

		/// <summary>
		/// Every catalogue entry (one row per place in the tree) in Tables[0]: controlId, parentId, type, title,
		/// description, order, hide and the control's columns.
		/// </summary>
		public static DataSet Dataset()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, EntriesSql + "ORDER BY t.parentId, t.[order]");
		}

		/// <summary>
		/// The control's definition: id (DBNull when there is no such control), Type, ViewerType, Title, Description,
		/// Prefs, ReportPrefs.
		/// </summary>
		public static DataRow GetControl(int id)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT controlId AS id, controlType AS Type, viewerType AS ViewerType, title AS Title, description AS Description, " +
				"prefs AS Prefs, reportPrefs AS ReportPrefs FROM tab_controls WHERE controlId = @id AND type = 1",
				Util.Param("@id", id)).Tables[0];
			return table.Rows.Count > 0 ? table.Rows[0] : table.NewRow();
		}

		/// <summary>
		/// The rules attached to the control, in their order.
		/// </summary>
		public static DataSet GetControlRules(int controlId)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT r.ruleId, cr.[order], r.deleted, r.ruleType, r.eventType, r.userLogMethod, r.entityLogMethod, r.entityInfo, r.prefs, r.title " +
				"FROM tab_controls_rules cr INNER JOIN tab_rules r ON r.ruleId = cr.ruleId WHERE cr.controlId = @controlId ORDER BY cr.[order], r.ruleId",
				Util.Param("@controlId", controlId));
		}

		/// <summary>
		/// Deletes the folder with everything under it; deleteInstances also deletes the placed instances of its controls.
		/// </summary>
		public static void DeleteFolder(int folderId, bool deleteInstances)
		{
			DataTable children = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT c.controlId, c.type FROM tab_controls c INNER JOIN tab_controls_tree t ON t.controlId = c.controlId WHERE t.parentId = @id",
				Util.Param("@id", folderId)).Tables[0];
			foreach (DataRow child in children.Rows)
			{
				if (Convert.ToInt32(child["type"]) == 0)
					DeleteFolder(Convert.ToInt32(child["controlId"]), deleteInstances);
				else
					DeleteControl(Convert.ToInt32(child["controlId"]), deleteInstances);
			}
			Delete(folderId);
		}

		/// <summary>
		/// Deletes the control from every folder with its rule links; deleteInstances also deletes its placed instances.
		/// </summary>
		public static void DeleteControl(int controlId, bool deleteInstances)
		{
			if (deleteInstances)
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
					"DELETE FROM tab_controls_instances WHERE controlId = @id", Util.Param("@id", controlId));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_controls_rules WHERE controlId = @id", Util.Param("@id", controlId));
			Delete(controlId);
		}

		/// <summary>
		/// Moves the entry from its old folder to the new one at the given order.
		/// </summary>
		public static void MoveToFolder(int id, int newFolderId, int oldFolderId, int order)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_controls_tree SET parentId = @newId, [order] = @order WHERE controlId = @id AND parentId = @oldId",
				Util.Param("@newId", newFolderId), Util.Param("@order", order), Util.Param("@id", id), Util.Param("@oldId", oldFolderId));
		}

		private static void Delete(int id)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_controls_tree WHERE controlId = @id", Util.Param("@id", id));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_controls WHERE controlId = @id", Util.Param("@id", id));
		}

		/// <summary>
		/// Adds a catalogue entry under its parent and returns its id.
		/// </summary>
		internal static int New(int type, string title, string description, string controlType, string viewerType, string prefs,
			string reportPrefs, bool custom, int parentId, int order, bool hide)
		{
			int id = Convert.ToInt32(Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_controls (type, title, description, controlType, viewerType, prefs, reportPrefs, custom) " +
				"VALUES (@type, @title, @description, @controlType, @viewerType, @prefs, @reportPrefs, @custom); SELECT SCOPE_IDENTITY()",
				Util.Param("@type", type), Util.Param("@title", title), Util.Param("@description", description),
				Util.Param("@controlType", controlType), Util.Param("@viewerType", viewerType), Util.Param("@prefs", prefs),
				Util.Param("@reportPrefs", reportPrefs), Util.Param("@custom", custom ? 1 : 0)));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_controls_tree (controlId, parentId, [order], hide) VALUES (@id, @parentId, @order, @hide)",
				Util.Param("@id", id), Util.Param("@parentId", parentId), Util.Param("@order", order), Util.Param("@hide", hide ? 1 : 0));
			return id;
		}

		/// <summary>
		/// The entry's row under the given parent; throws when it is not there.
		/// </summary>
		internal static DataRow Entry(int id, int parentId)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				EntriesSql + "WHERE c.controlId = @id AND t.parentId = @parentId", Util.Param("@id", id), Util.Param("@parentId", parentId)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Catalog entry " + id + " under " + parentId + " does not exist");
			return table.Rows[0];
		}

		/// <summary>
		/// Stores an entry's own columns and its place (looked up by its old parent).
		/// </summary>
		internal static void Update(int id, int orgParentId, string title, string description, string controlType, string viewerType,
			string prefs, string reportPrefs, int parentId, int order, bool hide)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_controls SET title = @title, description = @description, controlType = @controlType, viewerType = @viewerType, " +
				"prefs = @prefs, reportPrefs = @reportPrefs WHERE controlId = @id",
				Util.Param("@title", title), Util.Param("@description", description), Util.Param("@controlType", controlType),
				Util.Param("@viewerType", viewerType), Util.Param("@prefs", prefs), Util.Param("@reportPrefs", reportPrefs), Util.Param("@id", id));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_controls_tree SET parentId = @parentId, [order] = @order, hide = @hide WHERE controlId = @id AND parentId = @orgParentId",
				Util.Param("@parentId", parentId), Util.Param("@order", order), Util.Param("@hide", hide ? 1 : 0),
				Util.Param("@id", id), Util.Param("@orgParentId", orgParentId));
		}

		#endregion
	}
}
