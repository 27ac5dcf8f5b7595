/*
 * Edits SMTP settings and a recipient list for one service. On first load, Page_Load fills the
 * server, user and password boxes and the recipient list from stored parameters, splitting
 * recipients on ';'. btnAdd_Click and btnRemove_Click manage the recipients and report problems in
 * errorDiv. updateParams requires a filled server box and settings that pass isValid. It then
 * writes all four values both to the parameter store and to the service's
 * CardioLog.Services.exe.config. serviceId comes from the hosting serviceParams control on each
 * load.
 */
namespace CardioLog.Management.Services  {
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	public class Migrated_Scheduler : CardioLog.Management.Services.Scheduler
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
		/// Holds the rendered client ID of the email text box, refreshed on every load.
		/// </summary>
		public string	txtEmailId = "";
		
		protected System.Web.UI.WebControls.Label Label3;
		protected System.Web.UI.WebControls.TextBox txtSMTPServer;
		protected System.Web.UI.WebControls.Label Label4;
		protected System.Web.UI.WebControls.TextBox txtSMTPUser;
		protected System.Web.UI.WebControls.Label Label6;
		protected System.Web.UI.WebControls.TextBox txtSMTPPassword;
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.TextBox txtEmail;
		protected System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;
		protected System.Web.UI.WebControls.ImageButton btnAdd;
		protected System.Web.UI.WebControls.ImageButton btnRemove;
		protected System.Web.UI.WebControls.ListBox lstRecipients;

		#region Page Events
		protected void Page_Load(object sender, System.EventArgs e)
		{
			try 
			{
				System.Web.UI.WebControls.PlaceHolder 		MyParent	= (System.Web.UI.WebControls.PlaceHolder)this.Parent;
				// The control must sit in a PlaceHolder whose grandparent is a serviceParams. A
				// failed cast, like any load error, is swallowed by the empty catch below.
				CardioLog.Management.Services.serviceParams	pnParent	= (serviceParams)MyParent.Parent.Parent;
				this.serviceId = pnParent.serviceId;
				
				// Cleared on every request, so a recipient message shows only on the postback that
				// set it.
				errorDiv.InnerText = "";

				txtEmailId = this.FindControl("txtEmail").ClientID;

				if (!IsPostBack)
				{
					string 		strLast 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPMailServer");
					if (strLast != null)
					{
						txtSMTPServer.Text = strLast;
					}

					strLast 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPUser");
					if (strLast != null)
					{
						txtSMTPUser.Text = strLast;
					}

					strLast 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPPassword");
					if (strLast != null)
					{
						txtSMTPPassword.Text = strLast;
					}

					strLast 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPRecipients");
					if (strLast != null && strLast != "")
					{
						string[] strArray;
						strArray = strLast.Split(';');

						foreach(string str in strArray)
						{
							ListItem item = new ListItem(str, str);
							lstRecipients.Items.Add(item);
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
		
		public override bool updateParams()
		{
			bool retVal = true;
			try
			{
				// An empty server box stops the save with an alert and returns false.
				if (txtSMTPServer.Text != "")
				{
					CardioLog.API.Smtp smtpConfig 	= new CardioLog.API.Smtp();
					smtpConfig.SmtpServer = txtSMTPServer.Text;
				
					if (txtSMTPUser.Text != "")
					{
						smtpConfig.SmtpUser = txtSMTPUser.Text;
					}
					if (txtSMTPPassword.Text != "")
					{
						smtpConfig.SmtpPassword = txtSMTPPassword.Text;
					}

					// Nothing is stored unless isValid returns true; otherwise an alert is shown
					// and the method returns false.
					if (smtpConfig.isValid())
					{
						string 		strMailServ 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPMailServer");

						if (strMailServ != null)
						{
							CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "SMTPMailServer");
							param.Val = txtSMTPServer.Text;
							param.Update();
						}
						else
						{
							CardioLog.API.HandlersParams.New(serviceId, "SMTPMailServer", txtSMTPServer.Text);
						}	
		
						string 		strMailUser 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPUser");
						if (strMailUser != null)
						{
							CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "SMTPUser");
							param.Val = txtSMTPUser.Text;
							param.Update();
						}
						else
						{
							// An empty user or password box is still stored, as an empty string,
							// even though it was not set on smtpConfig.
							CardioLog.API.HandlersParams.New(serviceId, "SMTPUser", txtSMTPUser.Text);
						}	
				
		
						string 		strMailPassw 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPPassword");
						if (strMailPassw != null)
						{
							CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "SMTPPassword");
							param.Val = txtSMTPPassword.Text;
							param.Update();
						}
						else
						{
							CardioLog.API.HandlersParams.New(serviceId, "SMTPPassword", txtSMTPPassword.Text);
						}		
				
						string strRecipients = "";
						ListItemCollection recipientsList = lstRecipients.Items;
						if (recipientsList.Count > 0)
						{
							foreach (ListItem item in recipientsList)
							{
								strRecipients += item.Text + ";";
							}
							
							strRecipients = strRecipients.Substring(0, strRecipients.Length - 1);
						}
		
						string 		strMailRecips 		= CardioLog.API.HandlersParams.Get(serviceId, "SMTPRecipients");
						if (strMailRecips != null)
						{
							CardioLog.API.HandlersParams 	param 		= new CardioLog.API.HandlersParams(serviceId, "SMTPRecipients");
							param.Val = strRecipients;
							param.Update();
						}
						else
						{
							CardioLog.API.HandlersParams.New(serviceId, "SMTPRecipients", strRecipients);
						}	

						// sending mail settings to the service
						string fileName = CardioLog.API.Util.ServicePath + "CardioLog.Services.exe.config";
						System.Collections.Generic.Dictionary<string, string>   dic	 = new System.Collections.Generic.Dictionary<string, string>();
						dic.Add("SMTPMailServer", txtSMTPServer.Text);
						dic.Add("SMTPUser", txtSMTPUser.Text);
						dic.Add("SMTPPassword", txtSMTPPassword.Text);
						dic.Add("SMTPRecipients", strRecipients);
						
						CardioLog.API.SystemSettings.WebConfig web = new CardioLog.API.SystemSettings.WebConfig(fileName);
						// The same four values are written to the service configuration file,
						// using the dictionary keys as setting names.
						web.Modify(null, dic);
					}
					else
					{
						Response.Write("<script>alert('Could not connect to smtp mail server');</script>");
						retVal = false;
					}
				}
				else
				{
					Response.Write("<script>alert('Please fill out the smtp mail server');</script>");
					retVal = false;
				}						

				return retVal;
			}
			catch (Exception ex)
			{
				// Any exception becomes an alert with the message encoded for JavaScript, and the
				// method returns false instead of throwing.
				Response.Write("<script>alert('" + CardioLog.API.Util.encodeJS(ex.Message) + "');</script>");
				retVal = false;

				return retVal;
			}
		}

		#endregion
		#region Recipients Events


		private void btnAdd_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (txtEmail.Text != "")
			{
				if (isValidEmail(txtEmail.Text))
				{
					if (lstRecipients.Items.FindByValue(txtEmail.Text.ToLower()) == null)
					{
						ListItem item = new ListItem(txtEmail.Text, txtEmail.Text.ToLower());
						lstRecipients.Items.Add(item);
					}
					else
					{
						errorDiv.InnerText = "Recipient already exists";
					}
				}
				else
				{
					errorDiv.InnerText = "Recipient email address is not valid";
				}
			}
			else
			{
				errorDiv.InnerText = "Please fill out the recipient email address";
			}
		}

		private void btnRemove_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (lstRecipients.SelectedItem != null && lstRecipients.SelectedItem.Text != "")
			{
				// The removed address is put back in the email box so it can be corrected and
				// added again.
				txtEmail.Text = lstRecipients.SelectedItem.Text;

				ListItemCollection rebuild = new ListItemCollection();
				// Create a copy of the original ListItemCollection.
				foreach (ListItem item in lstRecipients.Items) {
					rebuild.Add(item);
				}
				// remove selected item
				ListItem selected = lstRecipients.SelectedItem;
				rebuild.Remove(selected);
				// clear up the old collection
				lstRecipients.Items.Clear();
				// repopulate the collection using the new one.
				foreach (ListItem item in rebuild) {
					lstRecipients.Items.Add(item);
				}
			}
		}

		private bool isValidEmail(string email)
		{
			if (email != null)
			{
				string 		strRegex 		= @"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$";
				System.Text.RegularExpressions.Regex emailPattern = new System.Text.RegularExpressions.Regex(strRegex);
				if (emailPattern.IsMatch(email))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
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
