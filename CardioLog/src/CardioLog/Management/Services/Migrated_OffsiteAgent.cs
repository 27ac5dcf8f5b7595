/*
 * Loads and saves the OffsiteAgent handler's settings in HandlersParams, keyed by the serviceId of
 * the host serviceParams control. On the first load, Page_Load turns the '*'-joined url and bulk
 * size lists into list items whose Value is url + '*' + size, filling in a default size of 100
 * where one is missing. btnAdd_Click adds an item only if the url is filled, the size passes
 * isNumeric and the url is not already listed. btnRemove_Click drops the selected item.
 * updateParams splits the item values back into the two lists and stores them without any further
 * check.
 */
namespace CardioLog.Management.Services  {
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;

	/// <summary>
	/// The OffsiteAgent handler's parameters: the offsite collectors' urls (offsiteUrl) and the number of events taken
	/// from each at a time (bulkSize), both '*'-separated lists matched by position.
	/// </summary>
	public class Migrated_OffsiteAgent : CardioLog.Management.Services.OffsiteAgent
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
		const string 	C_DEFAULT_BULK_SIZE	= "100";
		protected System.Web.UI.WebControls.TextBox txtOffsiteUrl;
		protected System.Web.UI.WebControls.TextBox txtBulkSize;
		protected System.Web.UI.WebControls.ImageButton btnAdd;
		protected System.Web.UI.WebControls.ImageButton btnRemove;
		protected System.Web.UI.WebControls.ListBox lstOffsites;

		#region Page Events
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// The control must sit in a PlaceHolder whose grandparent is a serviceParams, or these
			// casts throw.
			System.Web.UI.WebControls.PlaceHolder MyParent		= (System.Web.UI.WebControls.PlaceHolder)this.Parent;
			CardioLog.Management.Services.serviceParams	pnParent	= (serviceParams)MyParent.Parent.Parent;
			// serviceId is set on every request, because updateParams runs on a postback and needs
			// it.
			this.serviceId = pnParent.serviceId;

			if (!IsPostBack)
			{
				string		strUrls		= CardioLog.API.HandlersParams.Get(serviceId, "offsiteUrl");
				string		strSizes	= CardioLog.API.HandlersParams.Get(serviceId, "bulkSize");
				if (strUrls != null)
				{
					string[]	urls	= strUrls.Split(C_SEPERATOR);
					// A missing size list is treated as empty, so every url falls back to the
					// default size.
					string[]	sizes	= (strSizes == null ? string.Empty : strSizes).Split(C_SEPERATOR);
					for (int i = 0; i < urls.Length; i++)
					{
						if (urls[i] != "")
						{
							// Sizes are matched to urls by position. For example, offsiteUrl
							// "u1*u2" with bulkSize "50" gives the items "u1*50" and "u2*100".
							string size = i < sizes.Length && sizes[i] != "" ? sizes[i] : C_DEFAULT_BULK_SIZE;
							lstOffsites.Items.Add(new ListItem(urls[i], urls[i] + C_SEPERATOR + size));
						}
					}
				}
				// The input box starts at the default size for new urls. This happens only on the
				// first load, so a value the user typed survives postbacks.
				txtBulkSize.Text = C_DEFAULT_BULK_SIZE;
			}
		}
		#endregion

		#region Data Events
		public override bool updateParams()
		{
			string urls = string.Empty;
			string sizes = string.Empty;
			foreach (ListItem item in lstOffsites.Items)
			{
				// items[0] is the url and items[1] the size, as both were joined with '*' when the
				// item was built.
				string[] items = item.Value.Split(C_SEPERATOR);
				urls += (urls == string.Empty ? string.Empty : C_SEPERATOR.ToString()) + items[0];
				sizes += (sizes == string.Empty ? string.Empty : C_SEPERATOR.ToString()) + items[1];
			}
			CardioLog.API.HandlersParams.Set(serviceId, "offsiteUrl", urls);
			CardioLog.API.HandlersParams.Set(serviceId, "bulkSize", sizes);
			return true;
		}

		/// <summary>
		/// The input must be non-null, contain no character other than a digit, and contain at
		/// least one non-zero digit. For example, "007" is accepted, while "0", "" and "1a" are
		/// rejected.
		/// </summary>
		public override bool isNumeric(string strNum)
		{
			System.Text.RegularExpressions.Regex objNotNaturalPattern = new System.Text.RegularExpressions.Regex("[^0-9]");
			System.Text.RegularExpressions.Regex objNaturalPattern = new System.Text.RegularExpressions.Regex("0*[1-9][0-9]*");
			return strNum != null && !objNotNaturalPattern.IsMatch(strNum) && objNaturalPattern.IsMatch(strNum);
		}
		#endregion

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			// The Click handlers are attached before base.OnInit continues initialisation.
			InitializeComponent();
			base.OnInit(e);
		}

		private void InitializeComponent()
		{
			this.btnAdd.Click += new System.Web.UI.ImageClickEventHandler(this.btnAdd_Click);
			this.btnRemove.Click += new System.Web.UI.ImageClickEventHandler(this.btnRemove_Click);
		}
		#endregion

		#region Offsite Events
		private void btnAdd_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (txtOffsiteUrl.Text == "")
			{
				Response.Write("<script>alert('Please fill out the offsite url');</script>");
			}
			else if (!isNumeric(txtBulkSize.Text))
			{
				Response.Write("<script>alert('Bulk size must be a number larger than 0');</script>");
			}
			else if (lstOffsites.Items.FindByText(txtOffsiteUrl.Text) != null)
			{
				Response.Write("<script>alert('Selected offsite url already exists.');</script>");
			}
			else
			{
				lstOffsites.Items.Add(new ListItem(txtOffsiteUrl.Text, txtOffsiteUrl.Text + C_SEPERATOR + txtBulkSize.Text));
			}
		}

		private void btnRemove_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			if (lstOffsites.SelectedItem != null)
			{
				lstOffsites.Items.Remove(lstOffsites.SelectedItem);
			}
		}
		#endregion
	}
}
