using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CardioLog
{
    /// <summary>
    /// Summary description for generalError.
    /// </summary>
    public class generalError : System.Web.UI.Page
    {
        #region Controls
        protected Label errorText;
        protected HtmlTableCell messageText;
        protected HtmlTableRow CLReportTableRow;
        protected HtmlForm Form1;
        #endregion Controls

        #region Protected Parameters
        protected System.Web.Profile.DefaultProfile Profile
        {
            get { return (System.Web.Profile.DefaultProfile)Context.Profile; }
        }

        protected System.Web.HttpApplication ApplicationInstance
        {
            get { return Context.ApplicationInstance; }
        }
        #endregion Protected Parameters

        #region Controls Events


        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Only the first request reads the query string; a postback leaves the label as it is.
            if (!IsPostBack)
            {

                // A missing "error" parameter becomes an empty string, so the single test below
                // covers both absent and empty values.
                string errorMessage = Request.Params["error"] != null ? Request.Params["error"] : "";


                if (errorMessage != "")
                {
                    // The value comes straight from the request, so it is encoded before display;
                    // "<b>" shows as literal text.
                    errorText.Text = HttpUtility.HtmlEncode(errorMessage);
                }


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
            // The designer wiring runs before the base class raises Init.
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
