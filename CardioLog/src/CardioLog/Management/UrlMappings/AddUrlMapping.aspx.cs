/*
 * Adds a URL mapping (pattern, action, allow-continue flag and order position) to the local store
 * through UrlGroup, or to a remote collector through query-string requests that return XML. The id
 * request parameter picks the target. An empty id or "1001" means local; any other value is
 * checked by UrlMappings.CheckOffsiteUrl and then used as the base address of every request.
 * Page_Load runs that check on every request, so the save postback sees the same offsite flag. On
 * first load it fills the order list with one more slot than the existing mapping count.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using CardioLog.API;
using System.Xml;

namespace CardioLog.Management.UrlMappings
{
	public partial class addUrlMapping : System.Web.UI.Page
	{
		/// <summary>
		/// Set on every request by Page_Load, before btnSave_Click reads them.
		/// </summary>
		public bool offsite = false;
		public string id = "";

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// ToString on a missing id parameter throws NullReferenceException, so the page
			// requires id.
			id = Request.Params["id"].ToString();
			if (id != "" && id != "1001")
			{
				UrlMappings.CheckOffsiteUrl(id);
				offsite = true;
			}
			 
			if (!IsPostBack) 
			{
				int order = 0;
				if (offsite) 
				{
					
					XmlDocument xml = new XmlDocument();
					using (XmlReader reader = XmlReader.Create(id + "?requestType=urlgroups_all"))
					{
						xml.Load(reader);
					}
					// The first attribute of the remote urlgroups element is read as the number of
					// mappings there.
					order = Convert.ToInt32(xml["urlgroups"].Attributes.Item(0).InnerText);
					
				}
				else 
				{
					order = CardioLog.API.UrlGroup.Dataset().Tables[0].Rows.Count;
				}
            
				// i runs up to and including order, so with 3 mappings the list offers 0 to 3; 3
				// places the new mapping last.
				for (int i = 0; i <= order; i ++) 
				{
					lstOrder.Items.Add(i.ToString());
				}
			}
		}

		protected void btnSave_Click(object sender, System.EventArgs e)
		{
			string jscript="";
			try 
			{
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
						using (XmlReader reader = XmlReader.Create(id + "?requestType=urlgroups_new&pattern=" + HttpUtility.UrlEncode(txtPattern.Text) + "&action=" + 
							HttpUtility.UrlEncode(txtAction.Text) + "&allowContinue=" + allowContinue + "&order=" + lstOrder.SelectedItem.Text + "&default=false"))
						{
							xml.Load(reader);
						}
						// A status other than success becomes an exception carrying the log's
						// status text, which the generic catch below passes to the callback.
						if (xml["status"].InnerText != "success") throw new System.ApplicationException(xml["log"]["status"].InnerText);
					}
					else 
					{
						CardioLog.API.UrlGroup.New(txtPattern.Text, txtAction.Text, chkAllowContinue.Checked, Convert.ToInt32(lstOrder.SelectedItem.Text), false);
					}

					// On success it alerts, closes the dialog and calls the opener's callback with
					// 0.
					jscript = "<script>alert('Please perform IISRESET in order for changes to take affect'); self.close(); if (dialogArguments.callback) dialogArguments.callback(0); </script>";
					Response.Write(jscript);
				}
				else 
				{
					errorDiv.InnerText = "Please fill out the pattern and action fields";
				}
			}
			catch (SqlException err)
			{
				// SQL error 2627 is reported as an existing mapping; other SQL errors pass their
				// message through Util.encodeJS into the callback string.
				if (err.Number == 2627)
				{
					jscript = "<script>self.close(); dialogArguments.callback('This Url mapping already exists');</script>";
				}
				else
				{
					jscript = "<script>self.close(); dialogArguments.callback('" + Util.encodeJS(err.Message) + "');</script>";
				}
				Response.Write(jscript);
			}
			catch(Exception err)
			{
				jscript = "<script>self.close(); dialogArguments.callback('" + Util.encodeJS(err.Message) + "');</script>";
				Response.Write(jscript);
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
	}
}
