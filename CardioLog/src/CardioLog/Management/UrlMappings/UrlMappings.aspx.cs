using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog.API;
using System.Xml;
using System.Collections.Specialized;
using System.Text;

namespace CardioLog.Management.UrlMappings
{
	public partial class UrlMappings : System.Web.UI.Page
	{
		public string id = "";
		public bool offsite = false;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// A missing selectedItem is null, which passes both tests, so it goes to
			// CheckOffsiteUrl and is rejected there.
			id = Request.Params["selectedItem"];
			if (id != "" && id != "1001")
			{
				CheckOffsiteUrl(id);
				offsite = true;
			}
			 
			if (offsite) 
			{
				BindOffsiteData(id);
			}
			else 
			{
				BindData();
			}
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
		/// Throws unless the address is one of the offsite collectors that the OffsiteAgent service's offsiteUrl
		/// parameter lists (the ones the console's tree offers), so that the url-mapping pages call no other address.
		/// </summary>
		public static void CheckOffsiteUrl(string offsiteUrl)
		{
			string offsiteUrls = HandlersParams.Get(Handlers.GetHandlerIDByName("OffsiteAgent"), "offsiteUrl");
			// The list is '*'-separated, and the match is exact and case-sensitive.
			if (offsiteUrls == null || Array.IndexOf(offsiteUrls.Split('*'), offsiteUrl) < 0)
				throw new ApplicationException("Unknown offsite collector");
		}

		// This is used to bind only local host data
		private void BindData() 
		{
			// Building the javascript array

			StringBuilder strBld = new StringBuilder();
			DataRow[] dr = CardioLog.API.UrlGroup.Dataset().Tables[0].Select();
			for (int i = 0; i < dr.Length; i ++) 
			{
				// allowContinue and order are quoted. default is emitted bare, so it must be
				// numeric.
				strBld.AppendFormat("new Map('{0}', '{1}', '{2}', '{3}', {4});\n", 
					Util.encodeJS(dr[i]["pattern"].ToString()), 
					Util.encodeJS(dr[i]["action"].ToString()),
					dr[i]["allowContinue"],
					dr[i]["order"],
					dr[i]["default"]);
			}
			// Send the array to client side
			this.Page.RegisterClientScriptBlock("data", "<script>" + strBld.ToString() + "</script>");
		}

		private void BindOffsiteData(string offsiteUrl) 
		{
			XmlDocument xml = new XmlDocument();
			StringBuilder strBld = new StringBuilder();
			string temp = "";

			using (XmlReader reader = XmlReader.Create(offsiteUrl + "?requestType=urlgroups_all"))
			{
				xml.Load(reader);
			}
			// An empty urlgroups root registers no script block at all.
			if (xml["urlgroups"].ChildNodes != null && xml["urlgroups"].InnerXml != "")
			{
                foreach (XmlNode item in xml["urlgroups"]) 
				{
					NameValueCollection data = new NameValueCollection();
					// the item values
					foreach (XmlNode field in item) 
					{
						data.Add(field.Name, field.InnerText);
					}

					// convert 'false' into '0' and 'true' into '1'
					temp = data["allowContinue"] == null ? "0" : data["allowContinue"];
					if (temp.ToLower() == "true") 
						temp = "1";
					if (temp.ToLower() == "false") 
						temp = "0";
					string allowContinue = temp;
                    
					temp = data["order"] == null ? "0" : data["order"];
					string order = temp;

					// convert 'false' into '0' and 'true' into '1'
					temp = data["default"] == null ? "0" : data["default"];
					if (temp.ToLower() == "true") 
						temp = "1";
					if (temp.ToLower() == "false") 
						temp = "0";
					string defaultVal = temp;
					strBld.AppendFormat("new Map('{0}', '{1}', '{2}', '{3}', {4});\n", 
						HttpUtility.JavaScriptStringEncode(data["pattern"].ToString()), 
						HttpUtility.JavaScriptStringEncode(data["action"].ToString()),
						HttpUtility.JavaScriptStringEncode(allowContinue),
						HttpUtility.JavaScriptStringEncode(order),
						Convert.ToInt32(defaultVal));
				}

				// Send the array to client side
				this.Page.RegisterClientScriptBlock("data", "<script>" + strBld.ToString() + "</script>");
			}
		}
	}
}
