using System;

namespace CardioLog.API
{
	/// <summary>
	/// The kind of a tree item or report an event or report is about: one canonical instance per kind. The ids are those
	/// the portal adaptor and OMAgent write into the tree (Site 1, List 2, Folder 5); Area, a kind of its own, takes 3.
	/// </summary>
	public class EntityType
	{
		#region Instances

		public static readonly EntityType Null = new EntityType(0, "Null", string.Empty);
		public static readonly EntityType Area = new EntityType(3, "Area", "Area");
		public static readonly EntityType Site = new EntityType(1, "Site", "Site");
		public static readonly EntityType List = new EntityType(2, "List", "List");
		public static readonly EntityType ListItem = new EntityType(4, "ListItem", "List Item");
		public static readonly EntityType Folder = new EntityType(5, "Folder", "Folder");
		public static readonly EntityType Report = new EntityType(6, "Report", "Report");
		public static readonly EntityType Category = new EntityType(7, "Category", "Category");
		public static readonly EntityType User = new EntityType(8, "User", "User");

		private static readonly EntityType[] m_All = { Null, Area, Site, List, ListItem, Folder, Report, Category, User };

		#endregion

		#region Members

		private short m_Id;
		private string m_Name;
		private string m_Description;

		#endregion

		private EntityType(short id, string name, string description)
		{
			m_Id = id;
			m_Name = name;
			m_Description = description;
		}

		#region Props

		public short Id
		{
			get { return m_Id; }
		}

		public string Description
		{
			get { return m_Description; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The kind with the name (case-insensitive), null when there is none.
		/// </summary>
		public static EntityType Get(string name)
		{
			foreach (EntityType type in m_All)
				if (string.Compare(type.m_Name, name, true) == 0)
					return type;
			return null;
		}

		/// <summary>
		/// The kind with the id, null when there is none.
		/// </summary>
		public static EntityType Get(short id)
		{
			foreach (EntityType type in m_All)
				if (type.m_Id == id)
					return type;
			return null;
		}

		public override string ToString()
		{
			return m_Name;
		}

		#endregion
	}
}
