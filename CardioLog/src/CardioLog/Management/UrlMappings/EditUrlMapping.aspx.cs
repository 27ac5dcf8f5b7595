/*
 * Edits one URL mapping against the local UrlGroup store or a remote collector, chosen by the id
 * parameter as the add page does. It also deletes mappings when a mappingsIds parameter arrives.
 * Deletion runs on any request that carries that parameter, before the postback check, and a
 * failure only shows in errorDiv without stopping the page. On first load, the mapping named by
 * itemId fills the form and the order list. btnSave_Click then sends the edited values back, keyed
 * by the pattern text.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using CardioLog.API;
using System.Xml;

namespace CardioLog.Management.UrlMappings
{
	public partial class editUrlMapping : System.Web.UI.Page
	{
		/// <summary>
		/// Separates patterns in mappingsIds; "a*b*" splits into a, b and an empty entry, which
		/// DeleteMappings skips.
		/// </summary>
		const char C_SEPERATOR = '*';
		public bool offsite = false;
		public string id = "";

		protected void Page_Load(object sender, System.EventArgs e)
		{
			id = Request.Params["id"].ToString();
			
			if (id != "" && id != "1001")
			{
				UrlMappings.CheckOffsiteUrl(id);
				offsite = true;
			}
			 
            if (Request.Params["mappingsIds"] != null)
            {
				DeleteMappings(Request.Params["mappingsIds"]);
            }

			if (!IsPostBack) 
			{
				// Mappings are looked up by pattern, so itemId carries the pattern text itself.
				if (Request.Params["itemId"] == null) 
				{
					throw new Exception("Missing item id");
				}
            
				string pattern = Request.Params["itemId"];
				int order = 0;
				
				if (offsite) 
				{
					XmlDocument xml = new XmlDocument();
					using (XmlReader reader = XmlReader.Create(id + "?requestType=urlgroups_get&pattern=" + HttpUtility.UrlEncode(pattern)))
					{
						xml.Load(reader);
					}
					txtPattern.Text = xml["urlgroup"]["pattern"].InnerText;
					txtAction.Text = xml["urlgroup"]["action"].InnerText;
					if (xml["urlgroup"]["allowContinue"].InnerText == "1")
						chkAllowContinue.Checked = true;
					else
						chkAllowContinue.Checked = false;

					XmlDocument ugDoc = new XmlDocument();
					using (XmlReader reader = XmlReader.Create(id + "?requestType=urlgroups_all"))
					{
						ugDoc.Load(reader);
					}
					order = Convert.ToInt32(ugDoc["urlgroups"].Attributes.Item(0).InnerText);
					// Unlike the add page, i stops below order, giving one position per existing
					// mapping (0 to count-1).
					for (int i = 0; i < order; i ++) 
					{
						lstOrder.Items.Add(i.ToString());
					}

					// The stored order is used directly as the list index, which works while
					// orders are zero-based and below the mapping count.
					lstOrder.SelectedIndex = Convert.ToInt32(xml["urlgroup"]["order"].InnerText);
				}
				else 
				{
					CardioLog.API.UrlGroup ug = new CardioLog.API.UrlGroup(pattern);
					txtPattern.Text = pattern;
					txtAction.Text = ug.Action;
					if (ug.AllowContinue)
						chkAllowContinue.Checked = true;
					else
						chkAllowContinue.Checked = false;
					order = CardioLog.API.UrlGroup.Dataset().Tables[0].Rows.Count;

					for (int i = 0; i < order; i ++) 
					{
						lstOrder.Items.Add(i.ToString());
					}
					lstOrder.SelectedIndex = ug.Order;
				}
			}
		}
        
		protected void btnSave_Click(object sender, System.EventArgs e)
		{
			try 
			{
				// Both branches address the mapping whose pattern equals the current text box
				// value, so editing the pattern targets a different mapping.
				if (txtPattern.Text != "" && txtAction.Text != "") 
				{
					if (offsite) 
					{
						XmlDocument xml = new XmlDocument();
						string allowContinue = "";
						if (chkAllowContinue.Checked)
							allowContinue = "true";
						else
							allowContinue = "false";
						using (XmlReader reader = XmlReader.Create(id + "?requestType=urlgroups_update&pattern=" + HttpUtility.UrlEncode(txtPattern.Text) + "&action=" + 
							HttpUtility.UrlEncode(txtAction.Text) + "&allowContinue=" + allowContinue + "&order=" + lstOrder.SelectedItem.Text + "&default=false"))
						{
							xml.Load(reader);
						}
						if (xml["status"].InnerText != "success") throw new System.ApplicationException(xml["log"]["status"].InnerText);
					}
					else 
					{
					
						CardioLog.API.UrlGroup ug = new CardioLog.API.UrlGroup(txtPattern.Text);
						ug.Action = txtAction.Text;
					
						if (chkAllowContinue.Checked)
                            ug.AllowContinue = true;
						else
                            ug.AllowContinue = false;
					
						// The local branch saves SelectedIndex, and the offsite branch sends the
						// selected text; these are equal because the items are "0", "1" and so on,
						// in order.
						ug.Order = lstOrder.SelectedIndex;
						ug.Default = false;
						ug.Update();
					}
					// The callback receives 0 before the dialog closes.
					Response.Write("<script>dialogArguments.callback(0); self.close();</script>");
				}
				else 
				{
					errorDiv.InnerText = "Please fill out the pattern and action fields";
				}
			}
			catch(Exception)
			{
				// Any failure, local or remote, is reduced to this one fixed message, and the
				// cause is not shown.
				errorDiv.InnerText = "Failed to update Url Mapping";
			}
		}

		protected void btnCancel_Click(object sender, System.EventArgs e)
		{
			Response.Write("<script>self.close();</script>");
		}
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
		}

		/// <summary>
		/// Deletes each non-empty pattern in turn. The first failure stops the loop, so earlier
		/// patterns stay deleted and later ones are untouched.
		/// </summary>
		private void DeleteMappings(string mappingsIds) 
		{
			try 
			{
				string[] ids = mappingsIds.Split(C_SEPERATOR);
				if (offsite) 
				{
					foreach(string mappingsId in ids) 
					{
						if (mappingsId != null && mappingsId != "") 
						{
                            XmlDocument xml = new XmlDocument();
                            using (XmlReader reader = XmlReader.Create(id + "?requestType=urlgroups_delete&pattern=" + HttpUtility.UrlEncode(mappingsId)))
                            {
                                xml.Load(reader);
                            }
							if (xml["status"].InnerText != "success") throw new System.ApplicationException(xml["log"]["status"].InnerText);
						}
					}
				}
				else 
				{
					foreach(string mappingsId in ids) 
					{
						if (mappingsId != null && mappingsId != "") 
						{
							new CardioLog.API.UrlGroup(mappingsId);
							CardioLog.API.UrlGroup.Delete(mappingsId);
						}
					}
				}
			}
			catch(Exception)
			{
				errorDiv.InnerText = "Failed to delete Url Mapping";
			}

		}
	}
}
