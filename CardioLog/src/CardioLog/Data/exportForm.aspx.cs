using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog.API;

namespace CardioLog.Data {
    /// <summary>
    /// Page with no server logic; its content comes from the markup alone.
    /// </summary>
    public class exportForm : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Casts the context profile, so a profile of any other type throws InvalidCastException.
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

        protected void Page_Load(object sender, System.EventArgs e) {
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
    }
}
