using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// What a user may do with an item of a virtual tree (tab_vt_permissions): the rows for the user and for everyone
	/// ('') together; an item without rows is open to all.
	/// </summary>
	public class VirtualTreePermissions
	{
		#region Members

		private bool m_AllowView = true;
		private bool m_AllowInsert = true;
		private bool m_AllowUpdate = true;
		private bool m_AllowDelete = true;

		#endregion

		/// <summary>
		/// The connected user's permissions on the item of the tree (treeName: the tree or the user whose tree it is).
		/// </summary>
		public VirtualTreePermissions(string treeName, string connectedUsername, Guid itemId)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT userName, allowView, allowInsert, allowUpdate, allowDelete FROM tab_vt_permissions WHERE treeName = @treeName AND entityId = @entityId",
				Util.Param("@treeName", treeName), Util.Param("@entityId", itemId)).Tables[0];
			if (table.Rows.Count == 0)
				return;
			m_AllowView = m_AllowInsert = m_AllowUpdate = m_AllowDelete = false;
			foreach (DataRow row in table.Rows)
			{
				if (row["userName"].ToString() != string.Empty && string.Compare(row["userName"].ToString(), connectedUsername, true) != 0)
					continue;
				m_AllowView |= Convert.ToBoolean(row["allowView"]);
				m_AllowInsert |= Convert.ToBoolean(row["allowInsert"]);
				m_AllowUpdate |= Convert.ToBoolean(row["allowUpdate"]);
				m_AllowDelete |= Convert.ToBoolean(row["allowDelete"]);
			}
		}

		#region Props

		public bool AllowView
		{
			get { return m_AllowView; }
		}

		public bool AllowInsert
		{
			get { return m_AllowInsert; }
		}

		public bool AllowUpdate
		{
			get { return m_AllowUpdate; }
		}

		public bool AllowDelete
		{
			get { return m_AllowDelete; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Gives the user ('' = everyone) the permissions on the item of the tree: view, insert, update, delete, publish, admin.
		/// </summary>
		public static void New(string treeName, string userName, Guid entityId, bool view, bool insert, bool update, bool delete, bool publish, bool admin)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_vt_permissions (treeName, userName, entityId, allowView, allowInsert, allowUpdate, allowDelete, allowPublish, allowAdmin) " +
				"VALUES (@treeName, @userName, @entityId, @view, @insert, @update, @delete, @publish, @admin)",
				Util.Param("@treeName", treeName), Util.Param("@userName", userName), Util.Param("@entityId", entityId),
				Util.Param("@view", view ? 1 : 0), Util.Param("@insert", insert ? 1 : 0), Util.Param("@update", update ? 1 : 0),
				Util.Param("@delete", delete ? 1 : 0), Util.Param("@publish", publish ? 1 : 0), Util.Param("@admin", admin ? 1 : 0));
		}

		#endregion
	}
}
