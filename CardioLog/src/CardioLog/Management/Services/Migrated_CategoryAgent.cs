/*
 * Loads and saves the CategoryAgent handler's settings as '*'-joined strings in HandlersParams,
 * keyed by the serviceId taken from the serviceParams control that hosts this one. On the first
 * load, Page_Load splits the stored url and method lists into list items whose Value is url + '*'
 * + method. The add and remove buttons then change only the ListBox. updateParams rejoins the item
 * values into the two lists and stores them together with the timeout. It returns false and stores
 * nothing when the timeout is not all digits.
 */
namespace CardioLog.Management.Services  {
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// The CategoryAgent handler's parameters: the category sources' urls (webServiceUrl) and their web methods
	/// (webMethodName), '*'-separated lists matched by position, and the request timeout in milliseconds
	/// (webRequestTimeout).
	/// </summary>
	public class Migrated_CategoryAgent : CardioLog.Management.Services.CategoryAgent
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
		protected System.Web.UI.WebControls.TextBox txtWebServiceUrl;
		protected System.Web.UI.WebControls.TextBox txtWebMethod;
		protected System.Web.UI.WebControls.TextBox txtTimeout;
		protected System.Web.UI.WebControls.ImageButton btnAddUrl;
		protected System.Web.UI.WebControls.ImageButton btnRemoveUrl;
		protected System.Web.UI.WebControls.ListBox lstWebServices;

		#region Page Events
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// The control must sit in a PlaceHolder whose grandparent is a serviceParams. If it
			// sits anywhere else, one of these casts throws.
			System.Web.UI.WebControls.PlaceHolder MyParent		= (System.Web.UI.WebControls.PlaceHolder)this.Parent;
			CardioLog.Management.Services.serviceParams	pnParent	= (serviceParams)MyParent.Parent.Parent;
			// This runs on every request, postbacks included, because updateParams and the
			// handlers use serviceId later in the request.
			this.serviceId = pnParent.serviceId;

			// The list is filled from storage only on the first load, so it does not overwrite
			// items the user added or removed on a postback.
			if (!IsPostBack)
			{
				string		strServ		= CardioLog.API.HandlersParams.Get(serviceId, "webServiceUrl");
				string		strMeth		= CardioLog.API.HandlersParams.Get(serviceId, "webMethodName");
				if (strServ != null)
				{
					string[]	servs	= strServ.Split(C_SEPERATOR);
					// A missing method list is treated as empty so that Split still returns one
					// part.
					string[]	meths	= (strMeth == null ? string.Empty : strMeth).Split(C_SEPERATOR);
					for (int i = 0; i < servs.Length; i++)
					{
						if (servs[i] != "")
						{
							// The lists are matched by position. For example, urls "a*b" with
							// methods "m1" give the items "a*m1" and "b*", because the second url
							// has no method.
							string meth = i < meths.Length ? meths[i] : string.Empty;
							lstWebServices.Items.Add(new ListItem(servs[i], servs[i] + C_SEPERATOR + meth));
						}
					}
				}
				txtTimeout.Text = CardioLog.API.HandlersParams.Get(serviceId, "webRequestTimeout");
			}
		}
		#endregion

		#region Data Events
		public override bool updateParams()
		{
			// The pattern needs one or more digits and nothing else, so "", "-5" and "1.5" are
			// rejected.
			if (!System.Text.RegularExpressions.Regex.IsMatch(txtTimeout.Text, "^[0-9]+$"))
			{
				Response.Write("<script>alert('Request timeout must be a number of milliseconds');</script>");
				return false;
			}
			string urls = string.Empty;
			string meths = string.Empty;
			foreach (ListItem item in lstWebServices.Items)
			{
				// Each Value was built as url + '*' + method, so items[0] is the url and items[1]
				// the method.
				string[] items = item.Value.Split(C_SEPERATOR);
				urls += (urls == string.Empty ? string.Empty : C_SEPERATOR.ToString()) + items[0];
				// Continuing the example above, "a*m1" and "b*" rejoin to the urls "a*b" and the
				// methods "m1*".
				meths += (meths == string.Empty ? string.Empty : C_SEPERATOR.ToString()) + items[1];
			}
			CardioLog.API.HandlersParams.Set(serviceId, "webServiceUrl", urls);
			CardioLog.API.HandlersParams.Set(serviceId, "webMethodName", meths);
			CardioLog.API.HandlersParams.Set(serviceId, "webRequestTimeout", txtTimeout.Text);
			return true;
		}

		#endregion

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			// The Click handlers are wired before base.OnInit runs the rest of initialisation.
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.btnAddUrl.Click += new System.Web.UI.ImageClickEventHandler(this.btnAddUrl_Click);
			this.btnRemoveUrl.Click += new System.Web.UI.ImageClickEventHandler(this.btnRemoveUrl_Click);
		}
		#endregion

		#region About WebServices Events
		private void btnAddUrl_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (txtWebServiceUrl.Text == "")
			{
				Response.Write("<script>alert('Please fill out the web service url');</script>");
			}
			else if (lstWebServices.Items.FindByText(txtWebServiceUrl.Text) != null)
			{
				Response.Write("<script>alert('Selected web service already exists.');</script>");
			}
			else
			{
				lstWebServices.Items.Add(new ListItem(txtWebServiceUrl.Text, txtWebServiceUrl.Text + C_SEPERATOR + txtWebMethod.Text));
			}
		}

		private void btnRemoveUrl_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (lstWebServices.SelectedItem != null)
			{
				lstWebServices.Items.Remove(lstWebServices.SelectedItem);
			}
		}
		#endregion
	}
}
