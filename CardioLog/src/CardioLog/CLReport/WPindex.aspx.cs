/*
 * Code-behind for the web part index page; it adds no server-side behaviour, since Page_Load and
 * InitializeComponent are both empty and only the markup renders.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace CardioLog.CLReport
{
	public partial class WPindex : System.Web.UI.Page
	{

        #region Page members

        protected DefaultProfile   Profile  { 
                  get { return (DefaultProfile)Context.Profile;}
        }

        /// <summary>
        /// Exposes the application object of the current request through the HttpContext.
        /// </summary>
        protected HttpApplication  ApplicationInstance {
                  get { return Context.ApplicationInstance; }
        }
        #endregion

		protected void Page_Load(object sender, System.EventArgs e)
		{

        }
        #region Web Form Designer generated code
        override protected void OnInit(EventArgs e)
        {
            // The designer setup runs first, then base.OnInit raises the Init event.
            InitializeComponent();
            base.OnInit(e);
        }
            
        private void InitializeComponent()
        {    
        }
		#endregion
	}
}
