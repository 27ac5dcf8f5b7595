using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A control of the catalogue in one of its folders (a control may sit in several).
	/// </summary>
	public class CatalogControl
	{
		#region Members

		private int m_Id;
		private int m_OrgParentId;
		private string m_Name;
		private int m_Order;
		private int m_ParentId;
		private string m_Type;
		private string m_ViewerType;
		private string m_Description;
		private string m_Prefs;
		private string m_ReportPrefs;
		private bool m_Hide;

		#endregion

		#region Ctor

		public CatalogControl()
		{
		}

		/// <summary>
		/// Loads the control in the folder parentId; throws when it is not there.
		/// </summary>
		public CatalogControl(int id, int parentId)
			: this(Catalog.Entry(id, parentId))
		{
		}

		/// <summary>
		/// A control from a row of the catalogue's entries.
		/// </summary>
		public CatalogControl(DataRow row)
		{
			m_Id = Convert.ToInt32(row["controlId"]);
			m_ParentId = m_OrgParentId = Convert.ToInt32(row["parentId"]);
			m_Name = row["title"].ToString();
			m_Order = Convert.ToInt32(row["order"]);
			m_Hide = Convert.ToInt32(row["hide"]) != 0;
			m_Type = row["controlType"].ToString();
			m_ViewerType = row["viewerType"].ToString();
			m_Description = row["description"].ToString();
			m_Prefs = row["prefs"].ToString();
			m_ReportPrefs = row["reportPrefs"].ToString();
		}

		#endregion

		#region Props

		public int Id
		{
			get { return m_Id; }
			set { m_Id = value; }
		}

		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}

		public int Order
		{
			get { return m_Order; }
			set { m_Order = value; }
		}

		public int ParentId
		{
			get { return m_ParentId; }
			set { m_ParentId = value; }
		}

		public string Type
		{
			get { return m_Type; }
			set { m_Type = value; }
		}

		public string ViewerType
		{
			get { return m_ViewerType; }
			set { m_ViewerType = value; }
		}

		public string Description
		{
			get { return m_Description; }
			set { m_Description = value; }
		}

		public string Prefs
		{
			get { return m_Prefs; }
			set { m_Prefs = value; }
		}

		public string ReportPrefs
		{
			get { return m_ReportPrefs; }
			set { m_ReportPrefs = value; }
		}

		public bool Hide
		{
			get { return m_Hide; }
			set { m_Hide = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stores the control and its place (moved from the folder it was loaded from to ParentId).
		/// </summary>
		public void Update()
		{
			Catalog.Update(m_Id, m_OrgParentId, m_Name, m_Description, m_Type, m_ViewerType, m_Prefs, m_ReportPrefs, m_ParentId, m_Order, m_Hide);
			m_OrgParentId = m_ParentId;
		}

		/// <summary>
		/// Creates a control in the folder parentId.
		/// </summary>
		public static CatalogControl New(string title, int order, int parentId, string type, string viewerType, string description,
			string prefs, string reportPrefs, bool hide, bool custom)
		{
			return new CatalogControl(Catalog.New(1, title, description, type, viewerType, prefs, reportPrefs, custom, parentId, order, hide), parentId);
		}

		#endregion
	}
}
