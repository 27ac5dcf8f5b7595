/*
 * Renders the root entry of the portal tree as HTML and captures the logged-on user on the first
 * request. Page_Load fills UserName and its script-encoded form only when the request is not a
 * postback. drawTree takes the root item from Util.SPManager and hands it to drawEntryNew.
 * drawEntryNew builds one list item with an expand image, a type icon and the item's HTML-encoded
 * name, followed by a hidden child list that holds only a wait row. No child items are rendered on
 * the server.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using CardioLog.API;

namespace CardioLog.Tree
{
	public partial class treesChooser : System.Web.UI.Page
	{
		protected System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;

		public int TreeType;
		public string UserName;
        public string EncodedUserName;
        public int MaxLevels = 1;

        protected DefaultProfile Profile
        {
            get
            {
                return (DefaultProfile)this.Context.Profile;
            }
        }

        protected HttpApplication ApplicationInstance
        {
            get
            {
                return this.Context.ApplicationInstance;
            }
        }

        protected void Page_Load(object sender, System.EventArgs e)
		{

			if (!IsPostBack)
			{
				TreeType = 0;
                // LOGON_USER is the authenticated account name supplied by IIS. The encoded copy
                // comes from Util.ToJavaScript. Both fields are set only on the first request and
                // stay null after a postback.
                UserName = Request.ServerVariables["LOGON_USER"].ToString();
                EncodedUserName = Util.ToJavaScript(UserName);
			}
		}

        public string drawTree()
        {
            int level = 0;
            NavigatorType treeType = NavigatorType.Explorer;
            SharePointItem item = Util.SPManager.Root;
            return drawEntryNew(item, level, treeType);
        }

        public string drawEntryNew(SharePointItem item, int level, NavigatorType treeType)
        {
            string returnVal = string.Empty;

            string icon = string.Empty;

            // Picks the icon file name. An item named Home gets Home, a List item uses its
            // Template value, and anything else uses its Type name, so a Web item would load
            // Web.gif.
            if (item.FriendlyName.Equals("Home"))
            {
                icon = "Home";
            }
            else if (item.Type.ToString().Equals("List"))
            {
                icon = item.Template;
            }
            else
            {
                icon = item.Type.ToString();
            }

			string displayPath = item.DisplayPath(Util.SPManager.Root);

            // Element ids join a or ul with the numeric tree type and the item id, so with a tree
            // type of 0 and id 5 the entry is a05 and its child list is ul05. The suffix is a
            // left-to-right mark plus the child count in parentheses, such as (3), and is left out
            // for items without children.
            returnVal += String.Format("<li><nobr ttype='root' type='{0}' oid='{1}' id='a{2}{1}' onclick='c()' oncontextmenu='cm()' state='0'><img onclick='tl(this.parentElement, \"{1}\");' src='/CardioLogLite/images/tree/expand.gif' align='absmiddle'> <img onclick='ic()' src='/CardioLogLite/images/tree/{3}.gif' align='absmiddle'> {4}{5}</nobr>",
                                            item.Type.ToString(), item.Id, (int)treeType, icon, HttpUtility.HtmlEncode(item.FriendlyName),
                                            (item.Children.Count > 0 ? " &#8206(" + item.Children.Count + ")" : ""));

            returnVal += String.Format("<ul style='display:none;' id='ul{0}{1}'><li><nobr><img src='/CardioLogLite/images/tree/empty.gif' align='absmiddle'> <img src='/CardioLogLite/images/tree/wait.gif' align='absmiddle'> Please wait...</nobr></li></ul></li>", (int)treeType, item.Id);

            return returnVal;
        }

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
		}
		#endregion

	}
}
