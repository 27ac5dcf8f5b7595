/*
 * Edits a list of Active Directory sources for one service and stores them as six parallel
 * parameters, each separated by '*'. On first load, Page_Load splits each stored parameter on '*'
 * and builds one list item per connection string. The password for each source goes into session
 * state under "ADAgentPassword" plus the connection string, not into the item. btnAdd_Click,
 * btnRemove_Click and lstSelected_SelectedIndexChanged change the list and the text boxes, and
 * updateParams joins the items back into parameters through saveADParams. testParams calls the
 * selected source's tree page in test mode, and every method relies on the serviceId that
 * Page_Load reads on each request.
 */
namespace CardioLog.Management.Services  {
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// Each list item's Text is the connection string. Its Value is the connection string, users
	/// DN, web service URL, domain and user name, each followed by '*', so index i of a split value
	/// has the same meaning in every method.
	/// </summary>
	public class Migrated_ADAgent : CardioLog.Management.Services.ADAgent
	{
		public override 	int 	serviceId
		{
			get
			{
				return m_serviceId;
			}
			set
			{
				m_serviceId = value;
			}
		}
		int 	m_serviceId; 
		
		/// <summary>
		/// Separates the fields inside an item value and the per-source entries inside each stored
		/// parameter. A field that itself contains '*' shifts every later index by one.
		/// </summary>
		const char		C_SEPERATOR 			= '*';
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.TextBox txtADConnStr;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.TextBox txtUsersDN;
		protected System.Web.UI.WebControls.Label Label7;
		protected System.Web.UI.WebControls.TextBox txtWebServiceUrl;
		protected System.Web.UI.WebControls.Label Label5;
		protected System.Web.UI.WebControls.Label Label6;
		protected System.Web.UI.WebControls.TextBox txtDomainName;
		protected System.Web.UI.WebControls.Label Label3;
		protected System.Web.UI.WebControls.TextBox txtUserName;
		protected System.Web.UI.WebControls.Label Label4;
		protected System.Web.UI.WebControls.TextBox txtPassword;
		protected System.Web.UI.WebControls.Label Label8;
		protected System.Web.UI.WebControls.TextBox txtPassword2;
		protected System.Web.UI.WebControls.CompareValidator CompareValidator1;
		protected System.Web.UI.WebControls.ImageButton btnAdd;
		protected System.Web.UI.WebControls.ImageButton btnRemove;
		protected System.Web.UI.WebControls.ListBox lstSelected;

		#region Page Events
		protected void Page_Load(object sender, System.EventArgs e)
		{
			try 
			{
				// The control must sit in a PlaceHolder whose grandparent is a serviceParams. If
				// it does not, the cast throws, the empty catch below swallows it, and serviceId
				// stays 0 on a new instance.
				System.Web.UI.WebControls.PlaceHolder 		MyParent	= (System.Web.UI.WebControls.PlaceHolder)this.Parent;
				CardioLog.Management.Services.serviceParams	pnParent	= (serviceParams)MyParent.Parent.Parent;
				// This runs on every request, postbacks included, so serviceId is set before
				// updateParams or testParams read it.
				this.serviceId = pnParent.serviceId;

				// Only the first load reads the store; on postbacks the list box keeps its items
				// through view state.
				if (!IsPostBack)
				{

					string 		strADConnString 		= CardioLog.API.HandlersParams.Get(serviceId, "activeDirectoryConnectionString");
					string 		strUserDomain			= CardioLog.API.HandlersParams.Get(serviceId, "ADDomainName");
					string 		strUserName				= CardioLog.API.HandlersParams.Get(serviceId, "ADUserName");
					string 		strUserPassword			= CardioLog.API.HandlersParams.Get(serviceId, "ADUserPassword");
					string 		strUsersDNs				= CardioLog.API.HandlersParams.Get(serviceId, "usersDN");
					string 		strWebServiceUrl		= CardioLog.API.HandlersParams.Get(serviceId, "ADWebServiceUrl");

					if (strADConnString != null)
					{
						// Position i in every split array describes the same source. For "a*b*"
						// the split gives "a", "b" and a trailing "", and the empty entry is
						// skipped below.
						string[] 	itemADConnStrings 		= strADConnString.Split(C_SEPERATOR);
						string[] 	itemUsersDNs 			= null;
						string[]	itemUserDomains			= null;
						string[] 	itemUserNames 			= null;
						string[] 	itemUserPasswords		= null;
						string[] 	itemWebServiceUrls		= null;
						
						if (strUsersDNs != null)
						{
							itemUsersDNs 	= strUsersDNs.Split(C_SEPERATOR);
						}

						if (strUserDomain != null)
						{
							itemUserDomains 	= strUserDomain.Split(C_SEPERATOR);
						}

						if (strUserName != null)
						{
							itemUserNames 	= strUserName.Split(C_SEPERATOR);
						}

						if (strUserPassword != null)
						{
							itemUserPasswords 	= strUserPassword.Split(C_SEPERATOR);
						}

						if (strWebServiceUrl != null)
						{
							itemWebServiceUrls	= strWebServiceUrl.Split(C_SEPERATOR);
						}

						for (int i=0; i<itemADConnStrings.Length; i++)
						{
							// Empty entries and connection strings already in the list are
							// skipped, so a repeated string keeps only the fields of its first
							// occurrence.
							if (itemADConnStrings[i] != "" && lstSelected.Items.FindByText(itemADConnStrings[i]) == null)
							{
								// the password stays in the session: an item's value is rendered into the page
								Session["ADAgentPassword" + itemADConnStrings[i]] = itemUserPasswords[i];
								// The value carries no password; the password is looked up again
								// from the session by connection string when saving or testing.
								ListItem item = new ListItem(itemADConnStrings[i], itemADConnStrings[i] + C_SEPERATOR + itemUsersDNs[i] + C_SEPERATOR + itemWebServiceUrls[i] + C_SEPERATOR + itemUserDomains[i] + C_SEPERATOR + itemUserNames[i] + C_SEPERATOR);
								lstSelected.Items.Add(item);

								// Only the source at index 0 is preselected and shown in the text
								// boxes, so if that entry was empty nothing is preselected.
								if (i == 0)
								{
									item.Selected = true;
									string[] itemValues = item.Value.Split(C_SEPERATOR);
									txtADConnStr.Text = itemValues[0];
									txtUsersDN.Text = itemValues[1];
									txtWebServiceUrl.Text = itemValues[2];
									txtDomainName.Text = itemValues[3];
									txtUserName.Text = itemValues[4];
									txtPassword.Text = itemValues[5];
								}
							}
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}
		#endregion

		#region Data Events
		
		/// <summary>
		/// Rebuilds all six parameters from the list, so removed sources drop out of storage. For
		/// example, items "a*dn1*u1*d1*n1*" and "b*dn2*u2*d2*n2*" give connection strings "a*b*"
		/// and users DNs "dn1*dn2*", and the two session passwords are joined the same way. An
		/// empty list writes nothing, shows an alert and returns false.
		/// </summary>
		public override bool updateParams()
		{
			bool retVal = true;
			try
			{
				if (lstSelected.Items.Count > 0)
				{
					string 		strConnString	= "";
					string		strUserDomain	= "";
					string 		strUsersDN		= "";
					string 		strUserPassw	= "";
					string 		strUserName 	= "";
					string 		strWebServUrl	= "";
					
					foreach (ListItem item in lstSelected.Items)
					{
						string[] items = item.Value.Split(C_SEPERATOR);
						
						strConnString 	+= items[0] + C_SEPERATOR;
						strUsersDN 		+= items[1] + C_SEPERATOR;
						strWebServUrl	+= items[2] + C_SEPERATOR;
						strUserDomain	+= items[3] + C_SEPERATOR;
						strUserName		+= items[4] + C_SEPERATOR;
						// If a source has no session entry, ToString throws here, and the catch
						// below rethrows it as a new exception.
						strUserPassw	+= Session["ADAgentPassword" + items[0]].ToString() + C_SEPERATOR;
					}

					saveADParams(strConnString, strUserDomain, strUserName, strUserPassw, strUsersDN, strWebServUrl);
				}
				else
				{
					Response.Write("<script>alert('Please select Active Directory');</script>");
					retVal = false;
				}						

				return retVal;
			}
			catch (Exception ex)
			{
				// Only the message is carried into the new exception; the original type and stack
				// trace are lost.
				throw new Exception(ex.Message);
			}
		}
		
		
		/// <summary>
		/// Each parameter is updated when Get returns a value and created when Get returns null.
		/// userAlias is only created, with "samAccountName", when it is absent, and is never
		/// overwritten here.
		/// </summary>
		private void saveADParams(string connStrs, string userDomains, string userNames, string userPasswords, string usersDNs, string webServiceUrls)
		{
			string		strUserAlias	= CardioLog.API.HandlersParams.Get(serviceId, "userAlias");
			if (strUserAlias == null)
			{
				CardioLog.API.HandlersParams.New(serviceId, "userAlias", "samAccountName");
			}	
			
			string 		strADConnString 	= CardioLog.API.HandlersParams.Get(serviceId, "activeDirectoryConnectionString");
			if (strADConnString != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "activeDirectoryConnectionString");
				param.Val = connStrs;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "activeDirectoryConnectionString", connStrs);
			}	

			string 		strUserDomain	 	= CardioLog.API.HandlersParams.Get(serviceId, "ADDomainName");
			if (strUserDomain != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "ADDomainName");
				param.Val = userDomains;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "ADDomainName", userDomains);
			}	

			string 		strUserName 	 	= CardioLog.API.HandlersParams.Get(serviceId, "ADUserName");
			if (strUserName != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "ADUserName");
				param.Val = userNames;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "ADUserName", userNames);
			}	

			string 		strUserPassw	 	= CardioLog.API.HandlersParams.Get(serviceId, "ADUserPassword");
			if (strUserPassw != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "ADUserPassword");
				param.Val = userPasswords;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "ADUserPassword", userPasswords);
			}	

			string 		strUsersDN 		= CardioLog.API.HandlersParams.Get(serviceId, "usersDN");
			if (strUsersDN != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "usersDN");
				param.Val = usersDNs;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "usersDN", usersDNs);
			}	

			string 		strWebServUrl 	= CardioLog.API.HandlersParams.Get(serviceId, "ADWebServiceUrl");
			if (strWebServUrl != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "ADWebServiceUrl");
				param.Val = webServiceUrls;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "ADWebServiceUrl", webServiceUrls);
			}	
		}

		#endregion

		#region AD Control Events

		private void btnAdd_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// An empty connection string, or one already listed by text, raises an alert instead
			// of adding an item.
			if (txtADConnStr.Text != "")
			{
				if (lstSelected.Items.FindByText(txtADConnStr.Text) == null)
				{
					CardioLog.API.SystemSettings.Management[] mngr 		= CardioLog.API.SystemSettings.Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.Web);
					// Uses the first web management component if Get returns any. With none, the
					// URL default and the impersonation change are skipped, but the source is
					// still added.
					CardioLog.API.SystemSettings.Management mngInstance 	= mngr != null ? mngr[0] : null;

					if (mngInstance != null)
					{
						CardioLog.API.SystemSettings.WebConfig  	configInstance 	= new CardioLog.API.SystemSettings.WebConfig(mngInstance.Directory + @"\Web.config");
						System.Collections.Generic.Dictionary<string, string>  	settings 		= configInstance.GetAppSettings();

						// web service url
						if (string.IsNullOrEmpty(txtWebServiceUrl.Text))
						{
							// An empty URL defaults to the component URL plus "/default.aspx".
							txtWebServiceUrl.Text = mngInstance.Url + "/default.aspx";
						}

						// web impersonate settings
						if (!string.IsNullOrEmpty(txtDomainName.Text) &&
							!string.IsNullOrEmpty(txtUserName.Text) &&
							!string.IsNullOrEmpty(txtPassword.Text) &&
							settings["impersonate"].Length > 0)
						{
							// This runs only when all three credential boxes are filled and the
							// impersonate app setting is non-empty. The setting is then set to
							// "true" and written back to that Web.config.
							settings["impersonate"] = "true";
							configInstance.Modify(null, settings);
						}
					}
				
					// The password is kept per connection string in the session, and adding a
					// second source with the same connection string is refused above.
					Session["ADAgentPassword" + txtADConnStr.Text] = txtPassword.Text;
					ListItem item = new ListItem(txtADConnStr.Text, txtADConnStr.Text + C_SEPERATOR + txtUsersDN.Text + C_SEPERATOR + txtWebServiceUrl.Text + C_SEPERATOR + txtDomainName.Text + C_SEPERATOR + txtUserName.Text + C_SEPERATOR);
					lstSelected.Items.Add(item);
				}
				else
				{
					Response.Write("<script>alert('Selected AD already exists.');</script>");
				}
			}
			else
			{
				Response.Write("<script>alert('Please fill out the Active Directory connection string');</script>");
			}
		}


		private void btnRemove_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			// Copies the items, drops the selected one and refills the list, so the remaining
			// sources keep their order. The session password of the removed source stays in the
			// session.
			if (lstSelected.SelectedItem != null && lstSelected.SelectedItem.Text != "")
			{
				ListItemCollection rebuild = new ListItemCollection();
				// Create a copy of the original ListItemCollection.
				foreach (ListItem item in lstSelected.Items) {
					rebuild.Add(item);
				}
				// remove selected item
				ListItem selected = lstSelected.SelectedItem;
				rebuild.Remove(selected);
				// clear up the old collection
				lstSelected.Items.Clear();
				// repopulate the collection using the new one.
				foreach (ListItem item in rebuild) {
					lstSelected.Items.Add(item);
				}
			}
		}

		protected void lstSelected_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (lstSelected.SelectedItem.Text != "")
			{
				// Copies the selected item's fields back into the text boxes, in the same index
				// order used when the value was built.
				string[] itemValues 	= lstSelected.SelectedItem.Value.Split(C_SEPERATOR);
				txtADConnStr.Text 			= itemValues[0];
				txtUsersDN.Text 			= itemValues[1];
				txtWebServiceUrl.Text 		= itemValues[2];
				txtDomainName.Text 			= itemValues[3];
				txtUserName.Text 			= itemValues[4];
				txtPassword.Text 			= itemValues[5];
			}
		}

		public override string testParams()
		{
			// Returns an empty string when the test passes or cannot run, and a message otherwise.
			// With no selection it asks for one; with an empty URL it returns empty without
			// sending a request.
			string retVal = "";
			string strSelectedUrl = "";
			if (lstSelected.SelectedItem != null)
			{
				// parameter to be tested
				string	connectionString 	= "";
				string 	strADDomain 		= "";
				string 	strADUsername 		= "";
				string 	strADPassword 		= "";

				string[] itemValues 	= lstSelected.SelectedItem.Value.Split(C_SEPERATOR);
				connectionString 			= itemValues[0];
				strSelectedUrl 				= itemValues[2];
				strADDomain 				= itemValues[3];
				strADUsername 				= itemValues[4];
				strADPassword 				= Session["ADAgentPassword" + connectionString].ToString();

				if (strSelectedUrl != "")
				{
					// domain test case
					if (strSelectedUrl.ToLower().Contains(@"adtree/default.aspx"))
					{
						string strParams = "?mode=test&connstr="+ HttpUtility.UrlEncode(connectionString)+"&d="+ HttpUtility.UrlEncode(strADDomain)+"&u=" + HttpUtility.UrlEncode(strADUsername) + "&dn=" + HttpUtility.UrlEncode(strADDomain);
					
						string strUrl = strSelectedUrl;
						// Any query string already on the stored URL is cut off before the test
						// parameters are appended.
						if (strSelectedUrl.Contains("?"))
						{
							strUrl = strSelectedUrl.Substring(0, strSelectedUrl.IndexOf("?"));
						}
						strUrl = strUrl + strParams;

						System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(strUrl);
						// The request authenticates with the default network credentials of the
						// running process.
						request.Credentials = System.Net.CredentialCache.DefaultCredentials; 
						request.Accept = "text/xml"; // XML format
						// the password goes in the body, out of the URL and its logs
						request.Method = "POST";
						request.ContentType = "application/x-www-form-urlencoded";
						using (System.IO.StreamWriter body = new System.IO.StreamWriter(request.GetRequestStream()))
						{
							body.Write("p=" + HttpUtility.UrlEncode(strADPassword));
						}
						System.Xml.XmlDocument document = new System.Xml.XmlDocument();
						// With no resolver and DTDs ignored, loading the response fetches no
						// external DTD or entity.
						document.XmlResolver = null;
						using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
							using (System.IO.Stream strm = response.GetResponseStream()) 
							{
								System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(strm);
								reader.XmlResolver = null;
								reader.DtdProcessing = System.Xml.DtdProcessing.Ignore;
								document.Load(reader);
							}
				
						// A status element with id "-1" marks a failed test; its text is encoded
						// for JavaScript and returned with a trailing space. Any other response
						// leaves the result empty.
						if (document.SelectSingleNode("//status") != null && document.SelectSingleNode("//status").Attributes["id"].Value == "-1")
						{
							retVal = CardioLog.API.Util.encodeJS(document.SelectSingleNode("//status").InnerText) + " ";
						}
					}
					else
					{
						retVal = "The test is not available for custom web service url.";
					}
				}
			}
			else
			{
				retVal = "Please select Active Directory.";
			}
			return retVal;
		}

		#endregion


		#region Web Form Designer generated code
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
			this.btnAdd.Click += new System.Web.UI.ImageClickEventHandler(this.btnAdd_Click);
			this.btnRemove.Click += new System.Web.UI.ImageClickEventHandler(this.btnRemove_Click);
	
		}
		#endregion
		/// <summary>
		/// Casts whatever the request context holds as its profile to DefaultProfile.
		/// </summary>
		protected System.Web.Profile.DefaultProfile Profile {
			get {
				return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
			}
		}
		
		protected System.Web.HttpApplication ApplicationInstance {
			get {
				return this.Context.ApplicationInstance;
			}
		}

	}
}
