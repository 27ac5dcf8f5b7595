using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Xml.Serialization;
using System.Web.Services;

namespace CardioLog.Data
{
	/// <summary>
	/// Web service that returns the report control catalog as a tree of entries built from a flat
	/// table of rows linked by parentId.
	/// </summary>
	public class Catalog : System.Web.Services.WebService
	{
		private System.Data.DataSet catalog;
		private Hashtable catalogEntries = new Hashtable();
		#region Web Service Designer generated code

		public Catalog()
		{
			//CODEGEN: This call is required by the ASP.NET Web Services Designer
			InitializeComponent();
		}
				 
		#region Component Designer generated code
		//Required by the Web Services Designer 
		private IContainer components = null;
				
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		#endregion
		#endregion

		/// <summary>
		/// Entries are keyed "entry_" plus controlId, and the root uses key entry_0, so top-level
		/// rows must have parentId 0.
		/// </summary>
		[WebMethod]
		public CatalogEntry Get()
		{
			// Get catalog dataset
			catalog = CardioLog.API.Catalog.Dataset();

			// create root entry
			CatalogEntry root = new CatalogEntry();

			// add the root to the hashtable
			catalogEntries["entry_0"] = root;

			// load the rest of catalog
			loadCatalog(0);

			// return the root
			return root;
		}

		/// <summary>
		/// Recursively adds every row whose parentId matches to its parent's Children, depth first.
		/// A row that is its own ancestor would recurse without end.
		/// </summary>
		private void loadCatalog(int parentId)
		{
			// get rows with parentId= parentId
			DataRow[] rows = catalog.Tables[0].Select("parentId=" + parentId);

			// loop through rows
			for(int i = 0; i < rows.Length; i++)
			{
				// current row info
				CatalogEntry.EntryType type = (rows[i]["type"].ToString().Equals("0") ? CatalogEntry.EntryType.Directory : CatalogEntry.EntryType.Control);
				string title = rows[i]["title"].ToString();
				int controlId = Convert.ToInt32(rows[i]["controlId"].ToString());
				// search for children
				int children = catalog.Tables[0].Select("parentId="+rows[i]["controlId"]).Length;

				// create the row
				CatalogEntry row = new CatalogEntry(controlId, type, title);

				// add the row to the hashtable
				catalogEntries["entry_"+controlId] = row;

				// add the row to parent children
				((CatalogEntry)catalogEntries["entry_"+parentId]).Children.Add(row);

				// if children > 0, load the following catalog
				if(children > 0)
				{
					this.loadCatalog(controlId);
				}
			}
		}
	}

	public class CatalogEntry
	{
		public enum EntryType { Directory, Control };
		public string Title;
		public int Id;
		public EntryType Type;
		public ArrayList Children = new ArrayList();

		public CatalogEntry()
		{
		}

		public CatalogEntry(int id, EntryType type, string title)
		{
			this.Id = id;
			this.Type = type;
			this.Title = title;
		}
	}
}
