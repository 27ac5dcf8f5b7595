using System;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Security.Principal;

using CardioLog.API;
using CardioLog.API.DirectoryServices;

namespace CardioLog.ReportCenter {
    /// <summary>
    /// Page with no server logic. errorDiv and Form1 are bound by ID to the controls in the markup.
    /// </summary>
    public class ADChooser : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        protected System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;
        
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        { }

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent runs before base.OnInit, so designer wiring exists before the Init
        /// event is raised.
        /// </summary>
        override protected void OnInit(EventArgs e) {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
        
        /// <summary>
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {    
        }
        #endregion

        /// <summary>
        /// Typed shortcuts to the current request's profile and application instance.
        /// </summary>
        protected DefaultProfile Profile {
	        get {
		        return (System.Web.Profile.DefaultProfile)Context.Profile;
	        }
        }
        protected HttpApplication ApplicationInstance {
	        get {
		        return Context.ApplicationInstance;
	        }
        }
    }
}
