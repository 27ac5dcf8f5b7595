using System;
using System.Collections;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// An item of the portal tree (a row of tab_sharepoint_tree) with its children.
	/// </summary>
	public class SharePointItem
	{
		#region Members

		private Guid m_Id;
		private Guid m_ParentId;
		private string m_Url;
		private string m_Title;
		private string m_Name;
		private EntityType m_Type;
		private string m_Template;
		private bool m_IsDeleted;
		private SharePointItem m_Parent;
		private ArrayList m_Children = new ArrayList();
		private bool m_IsTrial;
		private bool m_Virtual;
		private bool m_InsertPermission = true;
		private bool m_UpdatePermission = true;
		private bool m_DeletePermission = true;

		#endregion

		/// <summary>
		/// The item of a tab_sharepoint_tree row.
		/// </summary>
		internal SharePointItem(DataRow row)
		{
			m_Id = (Guid)row["id"];
			m_ParentId = row["parentId"] == DBNull.Value ? Guid.Empty : (Guid)row["parentId"];
			m_Url = row["url"].ToString();
			m_Title = row["title"].ToString();
			m_Name = row["name"] == DBNull.Value ? null : row["name"].ToString();
			m_Type = EntityType.Get(Convert.ToInt16(row["entityType"])) ?? EntityType.Null;
			m_Template = row["template"] == DBNull.Value ? null : row["template"].ToString();
			m_IsDeleted = Convert.ToBoolean(row["isDeleted"]);
		}

		/// <summary>
		/// The item of a virtual tree (a row of tab_vt_items).
		/// </summary>
		internal SharePointItem(DataRow row, VirtualTreePermissions permissions)
		{
			m_Id = (Guid)row["id"];
			m_ParentId = row["parentId"] == DBNull.Value ? Guid.Empty : (Guid)row["parentId"];
			m_Url = row["url"].ToString();
			m_Title = m_Name = row["name"].ToString();
			m_Type = EntityType.Get(Convert.ToInt16(row["entityType"])) ?? EntityType.Null;
			m_IsTrial = Convert.ToBoolean(row["isTrial"]);
			m_Virtual = true;
			m_InsertPermission = permissions.AllowInsert;
			m_UpdatePermission = permissions.AllowUpdate;
			m_DeletePermission = permissions.AllowDelete;
		}

		#region Props

		public Guid Id
		{
			get { return m_Id; }
		}

		/// <summary>
		/// The parent's id, Guid.Empty for the root.
		/// </summary>
		public Guid ParentId
		{
			get { return m_ParentId; }
		}

		public string Url
		{
			get { return m_Url; }
			set { m_Url = value; }
		}

		/// <summary>
		/// Where the item's events are (the start of their splocation): for a site the folder its pages are under (its
		/// url is its home page), for the root every location, else the item's url.
		/// </summary>
		public string Location
		{
			get
			{
				if (m_ParentId == Guid.Empty)
					return string.Empty;
				return m_Type == EntityType.Site ? m_Url.Substring(0, m_Url.LastIndexOf('/') + 1) : m_Url;
			}
		}

		/// <summary>
		/// The item's name (its friendly name); setting it changes the copy in memory (VTManager.Update stores it).
		/// </summary>
		public string Name
		{
			get { return FriendlyName; }
			set { m_Name = value; }
		}

		/// <summary>
		/// The portal's title of the item.
		/// </summary>
		public string Title
		{
			get { return m_Title; }
		}

		/// <summary>
		/// True for a report of the trial.
		/// </summary>
		public bool IsTrial
		{
			get { return m_IsTrial; }
		}

		/// <summary>
		/// Whether the connected user may add items under this one, change it or delete it (true for portal items).
		/// </summary>
		public bool InsertPermission
		{
			get { return m_InsertPermission; }
		}

		public bool UpdatePermission
		{
			get { return m_UpdatePermission; }
		}

		public bool DeletePermission
		{
			get { return m_DeletePermission; }
		}

		/// <summary>
		/// The name given in the console, else the portal's title.
		/// </summary>
		public string FriendlyName
		{
			get { return string.IsNullOrEmpty(m_Name) ? m_Title : m_Name; }
		}

		public EntityType Type
		{
			get { return m_Type; }
		}

		/// <summary>
		/// The list or site template (the icon's name).
		/// </summary>
		public string Template
		{
			get { return m_Template; }
		}

		/// <summary>
		/// The portal tree's synthetic root is hidden (a virtual tree's root is its "Reports" folder).
		/// </summary>
		public bool Hidden
		{
			get { return m_Parent == null && !m_Virtual; }
		}

		/// <summary>
		/// True when the item is no longer in the portal.
		/// </summary>
		public bool IsDeleted
		{
			get { return m_IsDeleted; }
			set { m_IsDeleted = value; }
		}

		public SharePointItem Parent
		{
			get { return m_Parent; }
		}

		public ArrayList Children
		{
			get { return m_Children; }
		}

		public int ChildrenCount
		{
			get { return m_Children.Count; }
		}

		#endregion

		#region Methods

		internal void AddChild(SharePointItem child)
		{
			child.m_Parent = this;
			m_Children.Add(child);
		}

		/// <summary>
		/// The children in the comparer's order.
		/// </summary>
		public SharePointItem[] ChildrenByField(IComparer comparer)
		{
			ArrayList children = new ArrayList(m_Children);
			children.Sort(comparer);
			return (SharePointItem[])children.ToArray(typeof(SharePointItem));
		}

		/// <summary>
		/// The friendly names from below the root down to this item, separated by " > ".
		/// </summary>
		public string DisplayPath(SharePointItem root)
		{
			string path = FriendlyName;
			for (SharePointItem item = m_Parent; item != null && item != root; item = item.m_Parent)
				path = item.FriendlyName + " > " + path;
			return path;
		}

		/// <summary>
		/// The friendly names from below the root down to this item.
		/// </summary>
		public string[] Path(SharePointItem root)
		{
			ArrayList names = new ArrayList();
			for (SharePointItem item = this; item != null && item != root; item = item.m_Parent)
				names.Insert(0, item.FriendlyName);
			return (string[])names.ToArray(typeof(string));
		}

		/// <summary>
		/// The ids from the root down to this item, joined by the separator.
		/// </summary>
		public string GetIdPath(string separator)
		{
			return m_Parent == null ? m_Id.ToString() : m_Parent.GetIdPath(separator) + separator + m_Id;
		}

		/// <summary>
		/// Gives the item a name of its own, kept across tree loads; an empty name goes back to the portal's title.
		/// </summary>
		public void Rename(string newName)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "UPDATE tab_sharepoint_tree SET name = @name WHERE id = @id",
				Util.Param("@name", newName == string.Empty ? null : newName), Util.Param("@id", m_Id));
			m_Name = newName;
		}

		#endregion
	}
}
