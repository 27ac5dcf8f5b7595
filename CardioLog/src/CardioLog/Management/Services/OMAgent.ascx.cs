/*
 * Edits the list of web service URLs and method names for one service and saves them as two
 * parameters separated by '*'. On first load, Page_Load pairs the stored URLs with the stored
 * method names, using "GetTree" when a method is missing, and builds items whose value is the URL,
 * '*', then the method. The add, confirm-remove and selection handlers change the list and the
 * text boxes. updateParams saves the list through the saveWebServiceParams overloads, or deletes
 * both parameters when the list is empty. serviceId comes from the hosting serviceParams control
 * on each load.
 */
namespace CardioLog.Management.Services  {
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class Migrated_OMAgent : CardioLog.Management.Services.OMAgent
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
		
		const char		C_SEPERATOR 			= '*';
		/// <summary>
		/// The method name used for a URL whose stored method is missing or empty.
		/// </summary>
		const string 	C_DEFAULT_METHOD	= "GetTree";
		protected System.Web.UI.WebControls.Label Label5;
		protected System.Web.UI.WebControls.TextBox txtWebServiceUrl;
		protected System.Web.UI.WebControls.Label Label10;
		protected System.Web.UI.WebControls.TextBox txtWebMethod;
		protected System.Web.UI.WebControls.ImageButton btnAddUrl;
		protected System.Web.UI.WebControls.ImageButton btnRemoveUrl;
		protected System.Web.UI.WebControls.ListBox lstWebServices;
		protected System.Web.UI.WebControls.Button btnConfirmRemove;
		
		#region Page Events
		protected void Page_Load(object sender, System.EventArgs e)
		{
			try 
			{
				System.Web.UI.WebControls.PlaceHolder MyParent		= (System.Web.UI.WebControls.PlaceHolder)this.Parent;
				// The control must sit in a PlaceHolder whose grandparent is a serviceParams; if
				// the cast fails, the catch below shows the error as an alert.
				CardioLog.Management.Services.serviceParams	pnParent	= (serviceParams)MyParent.Parent.Parent;
				this.serviceId = pnParent.serviceId;

				if (!IsPostBack)
				{

					string 		strServ 		= CardioLog.API.HandlersParams.Get(serviceId, "webServiceUrl");
					string 		strMeth 		= CardioLog.API.HandlersParams.Get(serviceId, "webMethodName");

					if (strServ != null)
					{
						string[]	tmpServs	= strServ.Split(C_SEPERATOR);
						string[]	tmpMeths	= null;

						// A missing or empty method parameter leaves tmpMeths null, so every URL
						// gets the default method.
						if (strMeth != null && strMeth != "")
						{
							tmpMeths	= strMeth.Split(C_SEPERATOR);
						}

						for (int i=0; i<tmpServs.Length; i++)
						{
							if (tmpServs[i] != "")
							{
								string tmpMeth = C_DEFAULT_METHOD;
								if (tmpMeths != null && tmpMeths[i] != "")
								{
									tmpMeth = tmpMeths[i];
								}

								// The item text is the URL alone, which is what the duplicate
								// check in btnAddUrl_Click compares.
								ListItem item = new ListItem(tmpServs[i], tmpServs[i] + C_SEPERATOR + tmpMeth);
								lstWebServices.Items.Add(item);
								
								// Only the first stored URL is preselected and copied into the
								// text boxes.
								if (i == 0)
								{
									item.Selected = true;
									txtWebServiceUrl.Text = item.Text;
									txtWebMethod.Text = tmpMeth;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Response.Write("<script>alert('Error: " + CardioLog.API.Util.encodeJS(ex.Message) + "');</script>");
			}
		}
		#endregion

		/// <summary>
		/// Each parameter is updated when Get finds it and created when Get returns null.
		/// </summary>
		public override void saveWebServiceParams(string webServiceUrl, string webMethodName)
		{
			string 		strLast 		= CardioLog.API.HandlersParams.Get(serviceId, "webServiceUrl");
			if (strLast != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "webServiceUrl");
				param.Val = webServiceUrl;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "webServiceUrl", webServiceUrl);
			}	
			strLast 		= CardioLog.API.HandlersParams.Get(serviceId, "webMethodName");
			if (strLast != null)
			{
				CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "webMethodName");
				param.Val = webMethodName;
				param.Update();
			}
			else
			{
				CardioLog.API.HandlersParams.New(serviceId, "webMethodName", webMethodName);
			}	
		}


		public override void saveWebServiceParams(System.Web.UI.WebControls.ListItemCollection webServices)
		{
			string webServiceUrl 	= "";
			string webMethodName 	= "";
			
			// With more than one item, each field is joined with a trailing '*': "u1*m1" and
			// "u2*m2" give "u1*u2*" and "m1*m2*". A single item is stored bare as "u1" and "m1".
			// The collection must hold at least one item, which updateParams ensures.
			if (webServices.Count > 1)
			{
				foreach (ListItem item in webServices)
				{
					string[] items = item.Value.Split(C_SEPERATOR);

					webServiceUrl 	+= items[0] + C_SEPERATOR;
					webMethodName 	+= items[1] + C_SEPERATOR;
				}
			}
			else
			{
				string[] items = webServices[0].Value.Split(C_SEPERATOR);
				webServiceUrl 	= items[0];
				webMethodName 	= items[1];
			}	

			saveWebServiceParams(webServiceUrl, webMethodName);
		}

		public override bool updateParams()
		{
			bool retVal = true;
			try
			{
				// updating the web services
				if (lstWebServices.Items.Count > 0)
				{
					saveWebServiceParams(lstWebServices.Items);
				}
				else
				{
					if (CardioLog.API.HandlersParams.ParamExists(serviceId, "webServiceUrl"))
					{
						CardioLog.API.HandlersParams.Delete(serviceId, "webServiceUrl");
					}

					if (CardioLog.API.HandlersParams.ParamExists(serviceId, "webMethodName"))
					{
						CardioLog.API.HandlersParams.Delete(serviceId, "webMethodName");
					}
				}

				return retVal;
			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
		}
		
#region DateTime Functions
		/// <summary>
		/// True only for a string of digits that has at least one non-zero digit. "007" passes,
		/// while "000", "" and "-5" fail. Leading zeros are allowed because the second pattern is
		/// not anchored.
		/// </summary>
		public override bool isNumeric(string strNum)
		{

			System.Text.RegularExpressions.Regex objNotNaturalPattern = new System.Text.RegularExpressions.Regex("[^0-9]");
			System.Text.RegularExpressions.Regex objNaturalPattern = new System.Text.RegularExpressions.Regex("0*[1-9][0-9]*");
			return strNum != null && strNum != null && !objNotNaturalPattern.IsMatch(strNum) && objNaturalPattern.IsMatch(strNum);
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
			this.btnAddUrl.Click += new System.Web.UI.ImageClickEventHandler(this.btnAddUrl_Click);
			this.btnRemoveUrl.Click += new System.Web.UI.ImageClickEventHandler(this.btnRemoveUrl_Click);

		}
		#endregion
		#region About WebServices Events

		private void btnAddUrl_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (txtWebServiceUrl.Text != "")
			{
				if (lstWebServices.Items.FindByText(txtWebServiceUrl.Text) == null)
				{
					// The method box is taken as typed, so an empty method is stored as an empty
					// field rather than as the default.
					ListItem item = new ListItem(txtWebServiceUrl.Text, txtWebServiceUrl.Text + C_SEPERATOR + txtWebMethod.Text);
					lstWebServices.Items.Add(item);
				}
				else
				{
					Response.Write("<script>alert('Selected web service already exists.');</script>");
				}
			}
			else
			{
				Response.Write("<script>alert('Please fill out the web service url');</script>");
			}
		}

		private void btnRemoveUrl_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (lstWebServices.SelectedItem != null && lstWebServices.SelectedItem.Text != "")
			{
				// This only asks the browser to run ConfirmRemove(); the list itself changes in
				// ConfirmRemove_Click.
				ClientScriptManager csm = Page.ClientScript;
				csm.RegisterStartupScript(GetType(), "ConfirmRemove", "ConfirmRemove()", true);
			}
		}

		protected void ConfirmRemove_Click(object sender, System.EventArgs e)
		{
			if (lstWebServices.SelectedItem != null && lstWebServices.SelectedItem.Text != "")
			{
				// Copies the items, drops the selected one and refills the list, so the other
				// services keep their order.
				ListItemCollection rebuild = new ListItemCollection();
				// Create a copy of the original ListItemCollection.
				foreach (ListItem item in lstWebServices.Items) {
					rebuild.Add(item);
				}
				// remove selected item
				ListItem selected = lstWebServices.SelectedItem;
				rebuild.Remove(selected);
				// clear up the old collection
				lstWebServices.Items.Clear();
				// repopulate the collection using the new one.
				foreach (ListItem item in rebuild) {
					lstWebServices.Items.Add(item);
				}
			}
		}
		protected void lstWebServices_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (lstWebServices.SelectedItem.Text != "")
			{
				// Fills the URL from the item text and the method from the second field of the
				// item value.
				txtWebServiceUrl.Text = lstWebServices.SelectedItem.Text;

				string[] items = lstWebServices.SelectedItem.Value.Split(C_SEPERATOR);
				txtWebMethod.Text = items[1];
			}
		}
		#endregion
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
