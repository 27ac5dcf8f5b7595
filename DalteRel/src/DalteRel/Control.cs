/*
 * Models either a catalog control or a directory entry in a control tree, loaded from DataRows and
 * from the CardioLog.API catalog. Rows whose type column is "1" go through init, which reads
 * placement from the row and then fetches the control's definition and rules by id. Any other row
 * goes through initDirectory, which reads only id, parent, title, description and order and sets
 * Type to "Directory". ValidatePrefs runs after loading; it fills PrefsError and ReportPrefsError
 * and reports whether both XML strings passed. A failed catalog lookup leaves Id at -1 with Error
 * set.
 */
using System.Data;
using System;
using CardioLog.API;

namespace DalteRel
{
	public class Control
	{

		private int id;
		private string type;
		private string viewerType;
		private string title;
		private string description;
		private string prefs;
		private string reportPrefs;
		private string error;
		private int parentId;
		private int order;
		private bool hide;
		private string prefsError;
		private string reportPrefsError;
		/// <summary>
		/// Keeps the placement row passed to init; initDirectory does not set it.
		/// </summary>
		private DataRow row;
		/// <summary>
		/// Filled only by init, with one Rule per row of the control's rules table; it stays null
		/// for directory entries and for ids the catalog does not know.
		/// </summary>
		private Rule[] rules;

		public Control()
		{
																				
		}

		public Control(DataRow controlRow)
		{
			initDirectory(controlRow);
		}
		
		public Control(int id)
		{
			// by its id alone a control has no place in the directory: parentId, order and hide are 0, as Control() leaves them
			init(id, new DataTable { Columns = { "parentId", "order", "hide" } }.Rows.Add(0, 0, 0));
		}

		/// <summary>
		/// The row's type column picks the loader. "1" means a real control whose details come from
		/// the catalog under the given id. Any other value is loaded as a directory, and the id
		/// argument is then ignored in favour of the row's controlId.
		/// </summary>
		public Control(int id, DataRow controlRow)
		{
            if (controlRow["type"].ToString() == "1")
            {
                init(id, controlRow);
            }
            else
            {
                initDirectory(controlRow);
            }		
		}

        /// <summary>
        /// Each column is read as a string and then converted, so a DBNull or non-numeric
        /// controlId, parentId or order gives an empty or bad string and Convert.ToInt32 throws
        /// FormatException.
        /// </summary>
        private void initDirectory(DataRow row)
        {
                id = Convert.ToInt32(row["controlId"].ToString());
                parentId = Convert.ToInt32(row["parentId"].ToString());
                title = row["title"].ToString();
                description = row["description"].ToString();
                this.type = "Directory";
                order = Convert.ToInt32(row["order"].ToString());
        }

		private void init(int id, DataRow controlRow) 
		{	
			row = controlRow;

            parentId = Convert.ToInt32(controlRow["parentId"].ToString());
            order = Convert.ToInt32(controlRow["order"].ToString()); 
            // Only the exact string "0" gives false; any other value, including the empty string a
            // DBNull turns into, hides the control.
            hide = controlRow["hide"].ToString() == "0" ? false:true;


            // Placement was taken from the row before this call, so it is kept even when the
            // lookup fails.
            DataRow control = CardioLog.API.Catalog.GetControl(id);

            // A missing control shows up as DBNull in the id column. Id then becomes -1 and Error
            // is set, while type, prefs and rules stay null.
            if (control["id"] == System.DBNull.Value)
            {
                error = "Control does not exist";
                this.id = -1;
                return;
            }

            this.id = Convert.ToInt32(control["Id"].ToString());
            type = control["Type"].ToString();
            viewerType = control["ViewerType"].ToString();
            title = control["Title"].ToString();
            description = control["Description"].ToString();
            prefs = control["Prefs"].ToString();
            reportPrefs = control["ReportPrefs"].ToString();

            // Rules come from the first table of the returned set, and Select() with no filter
            // returns every row.
            DataSet ds = CardioLog.API.Catalog.GetControlRules(id);
            DataRow[] rows = ds.Tables[0].Select();
            this.rules = new Rule[rows.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                rules[i] = new Rule(rows[i]);
            }			
		}

		/// <summary>
		/// Directories pass without checks. For a control, each string is checked on its own so
		/// that one failure does not hide the other. A null string, invalid XML, or an exception
		/// message from the validator becomes that string's error text, and an empty string marks
		/// success. The method returns true only when both error texts are empty.
		/// </summary>
		public bool ValidatePrefs()
		{
			if (type.Equals("Directory"))
			{
				return true;
			}


			XMLValidator validator = new XMLValidator();

			try
			{
				if (prefs == null)
				{
					prefsError = "Prefs is null";
				}
				else if (!validator.IsXmlValid(prefs))
				{
					prefsError = "XML is invalid";
				}
				else
				{
					prefsError = string.Empty;
				}
			}
			catch (Exception e)
			{
				prefsError = e.Message;
			}
            			
			try
			{
				if (reportPrefs == null)
				{
					reportPrefsError = "ReportPrefs is null";					
				}
				else if (!validator.IsXmlValid(reportPrefs))
				{
					reportPrefsError = "XML is invalid";
				}
				else
				{
					reportPrefsError = string.Empty;
				}
			}
			catch (Exception e)
			{
				reportPrefsError = e.Message;
			}

			if (prefsError.Equals(string.Empty) && reportPrefsError.Equals(string.Empty))
			{
				return true;
			}

			return false;
		}
		public int Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		public int ParentId
		{
			get
			{
				return parentId;
			}
			set
			{
				parentId = value;
			}
		}

		public int Order
		{
			get
			{
				return order;
			}
			set
			{
				order = value;
			}
		}

		public string Type
		{
			get
			{
				return type;
			}
			set
			{
				type = value;
			}
		}

		public string ViewerType
		{
			get
			{
				return viewerType;
			}
			set
			{
				viewerType = value;
			}
		}

		public string Title
		{
			get
			{
				return title;
			}
			set
			{
				title = value;
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
			set
			{
				description = value;
			}
		}

		public string Prefs
		{
			get
			{
				return prefs;
			}
			set
			{
				prefs = value;
			}
		}

		public string ReportPrefs
		{
			get
			{
				return reportPrefs;
			}
			set
			{
				reportPrefs = value;
			}
		}

		public bool Hide
		{
			get
			{
				return hide;
			}
			set
			{
				hide = value;
			}
		}

		public string PrefsError
		{
			get
			{
				return prefsError;
			}
			set
			{
				prefsError = value;
			}
		}

		public string ReportPrefsError
		{
			get
			{
				return reportPrefsError;
			}
			set
			{
				reportPrefsError = value;
			}
		}

		public Rule[] Rules 
		{
			get
			{
				return rules;
			}
			set
			{
				rules = value;
			}
		}

		public string Error
		{
			get
			{
				return error;
			}
			set
			{
				error = value;
			}
		}		
	}
}
