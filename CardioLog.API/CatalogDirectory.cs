/*
 * Wraps a folder of the control catalogue. The id constructor reads the folder's parent from
 * tab_controls_tree, then fetches its catalogue row through Catalog.Entry. Update writes the name,
 * order, parent and hide flag back through Catalog.Update. New creates the row through Catalog.New
 * and reloads it through the id constructor.
 */
using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A folder of the control catalogue.
	/// </summary>
	public class CatalogDirectory
	{
		#region Members

		private int m_Id;
		private string m_Name;
		private int m_Order;
		private int m_ParentId;
		/// <summary>
		/// The parent as last loaded or stored. Update hands it to Catalog.Update beside
		/// m_ParentId, so a changed ParentId can be told from the stored one.
		/// </summary>
		private int m_OrgParentId;
		/// <summary>
		/// This has no property. It is kept from loading so that Update writes the same value back.
		/// </summary>
		private bool m_Hide;

		#endregion

		#region Ctor

		public CatalogDirectory()
		{
		}

		/// <summary>
		/// Loads the folder; throws when it is not there.
		/// </summary>
		public CatalogDirectory(int id)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT parentId FROM tab_controls_tree WHERE controlId = @id", Util.Param("@id", id)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Folder " + id + " does not exist");
			DataRow row = Catalog.Entry(id, Convert.ToInt32(table.Rows[0]["parentId"]));
			m_Id = id;
			m_Name = row["title"].ToString();
			m_Order = Convert.ToInt32(row["order"]);
			m_ParentId = m_OrgParentId = Convert.ToInt32(row["parentId"]);
			m_Hide = Convert.ToInt32(row["hide"]) != 0;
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

		#endregion

		#region Methods

		/// <summary>
		/// Stores the name, order and parent.
		/// </summary>
		public void Update()
		{
			Catalog.Update(m_Id, m_OrgParentId, m_Name, null, null, null, null, null, m_ParentId, m_Order, m_Hide);
			// This is reset after storing, so a later Update starts from the parent now stored.
			m_OrgParentId = m_ParentId;
		}

		/// <summary>
		/// Creates a folder under parentId (0 = top).
		/// </summary>
		public static CatalogDirectory New(string title, int order, int parentId, bool hide)
		{
			return new CatalogDirectory(Catalog.New(0, title, null, null, null, null, null, false, parentId, order, hide));
		}

		#endregion
	}
}
