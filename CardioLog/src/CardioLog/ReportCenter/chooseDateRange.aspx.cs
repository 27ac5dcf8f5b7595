/*
 * Collects the logged-on user and the requested type, entity id and entity type into public fields
 * during Page_Load, substituting defaults where parameters are missing or empty.
 */
using System;
using System.Web;
using System.Web.Profile;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Net.Mail;

using CardioLog.API;

namespace CardioLog.ReportCenter {
    public class chooseDateRange : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        public string UserName;
        public string EntityId;
        public EntityType EntityType;
        public string Type;

        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e) {
            // The user name comes from the server's LOGON_USER variable, not from a request
            // parameter.
            this.UserName = Request.ServerVariables["LOGON_USER"].ToString();            
            // Type is an empty string, not null, when no type parameter is sent.
            this.Type = Request.Params["type"] != null ? Request.Params["type"] : String.Empty;
            // A missing or empty entityId becomes Guid.Empty in string form, so EntityId is never
            // null after Page_Load.
            this.EntityId = Request.Params["entityId"] != null && !Request.Params["entityId"].Equals(String.Empty) ? Request.Params["entityId"] : Guid.Empty.ToString();
            // A missing or empty entityType falls back to EntityType.Folder; otherwise the text is
            // passed to EntityType.Get.
            this.EntityType = Request.Params["entityType"] != null && !Request.Params["entityType"].Equals(String.Empty) ? EntityType.Get(Request.Params["entityType"]) : EntityType.Folder;
        }

        #region Web Form Designer generated code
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
