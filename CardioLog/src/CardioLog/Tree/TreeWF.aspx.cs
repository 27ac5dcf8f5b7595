namespace CardioLog.Tree
{
	using System;
	using System.Configuration;
	using System.Text;
	using System.Web.SessionState;
    using System.Web.UI;
	using System.Web.Security;
	
	using CardioLog.API;

	/// <summary>
	/// Page that returns the navigation tree, or clears the cached files of the connected user.
	/// </summary>
	public class TreeWF : System.Web.UI.Page, IRequiresSessionState
	{
		private string action = string.Empty;
		private string username = string.Empty;
		private string connectedUsername = string.Empty;
		private NavigatorType treeType;
		private bool cached;

		/// <summary>
		/// Implement the Profile object
		/// </summary>
		protected new System.Web.Profile.DefaultProfile Profile
		{
			get	{ return (System.Web.Profile.DefaultProfile) this.Context.Profile;	}
		}

		/// <summary>
		/// Implement the ApplicationInstance object
		/// </summary>
		protected new System.Web.HttpApplication ApplicationInstance
		{
			get	{ return this.Context.ApplicationInstance;	}
		}

		/// <summary>
		/// Executed when the ASPX page is load.
		/// Reads the params: 
		///		- "action" = type of action
		///		- "userName", "treeType", "cached" = optional params
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
            this.action = Request.Params["action"] != null ? Request.Params["action"] : "get";
            this.connectedUsername = Request.ServerVariables["LOGON_USER"].ToString();
            // A missing or empty userName falls back to the logged-on user.
            this.username = Request.Params["userName"] != null && !Request.Params["username"].Equals(string.Empty) ? Request.Params["username"] : connectedUsername;
            // A missing treeType converts to 0; a non-numeric value throws.
            this.treeType = (NavigatorType) System.Convert.ToInt16(Request.Params["treeType"]);
            // Only the exact string "false" turns caching off. Any other value, including "False",
            // leaves it on.
            this.cached = ( Request.Params["cached"] != null && Request.Params["cached"] == "false" ? false : true );
		}

		/// <summary>
		/// Reads the type of action and executes it.
		/// </summary>
		/// <returns>Returns an xml code in function of the action.</returns>
		public string handleAction()
		{
			switch (action)
			{
                case "get":
                    return this.getTree();
				case "clear":
					StringBuilder builder = new StringBuilder("<files>");
					string path = ConfigurationSettings.AppSettings["cacheDirectory"];
					if (!path.EndsWith("\\"))
						path += "\\";
					string[] files = System.IO.Directory.GetFiles(path.TrimEnd('\\'));
					for (int i=0; i<files.Length; i++)
					{
						if (System.Text.RegularExpressions.Regex.Match(files[i], System.Text.RegularExpressions.Regex.Replace(this.connectedUsername, @"\\", ".")).Success)
						{
							builder.Append("<file>" + files[i] + "</file>");
							System.IO.File.Delete(files[i]);
						}
					}
					builder.Append("</files>");
					return builder.ToString();
			}
			// Any action other than "get" or "clear" gets this reply.
			return "error";
		}

		/// <summary>
		/// Returns the tree of navigator ...
		/// </summary>
		private string getTree()
		{
            string id = Request.Params["id"] != null ? Request.Params["id"] : string.Empty;
			if (id.Equals(string.Empty))
				throw new Exception("Id is null");
            // A malformed id throws here when parsed as a Guid.
            Tree tree = new Tree(new System.Guid(id), username, connectedUsername, treeType, cached);
			return tree.ToHtml();
		}

		#region Code généré par le Concepteur Web Form

		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN : cet appel de méthode est requis par le Concepteur Web Form ASP.NET.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne pas modifier
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{    

		}

		#endregion
	}
}
