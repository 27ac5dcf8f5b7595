/*
 * Writes one text line per comma-separated GUID in the ids parameter. Each line is the item's
 * ancestor names, obtained through Util.SPManager relative to its Root and joined with " > ".
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

using CardioLog.API;

namespace CardioLog.Data {
    public class getPath : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            // The ids parameter must be present, or Split is called on null and throws.
            string[] ids = Request.Params["ids"].Split(",".ToCharArray());
            for (int i = 0; i < ids.Length; i++) {
                // Any failure for one id, such as a bad GUID or a lookup error, writes an empty
                // line instead, so output line N still matches input id N.
                try {
                    SharePointItem spitem = Util.SPManager.Object(new Guid(ids[i]));
                    string[] ancestors = spitem.Path(Util.SPManager.Root);
                    string path = "";
                    // For ancestors A, B and C the line reads A > B > C, with no separator before
                    // the first name.
                    for (int j = 0; j < ancestors.Length; j++) {
                        if (j > 0)
                            path += " > ";
                        path += ancestors[j];
                    }
                    Response.Write(path + "\n");
                }catch(Exception){ Response.Write("\n"); }
            }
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
        ///		Required method for Designer support - do not modify
        ///		the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    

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
