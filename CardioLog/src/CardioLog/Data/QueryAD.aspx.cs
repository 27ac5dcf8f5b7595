/*
 * Looks up directory groups and users matching a term and returns them as a string of result
 * elements. Each element carries a type, an id and the name or mail address in CDATA. DoQuery
 * reads type and term from the request. Page_Load does nothing, so results are produced only when
 * DoQuery is called.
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
using System.Text;
using System.DirectoryServices;

using CardioLog.API;
using CardioLog.API.DirectoryServices;
namespace CardioLog.Data {
    public class QueryAD : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Request values map by position: 0 is Groups, 1 is Users, 2 is All and 3 is Mail. All
        /// runs both the group and the user search.
        /// </summary>
        private enum QueryType { Groups, Users, All, Mail };
        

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

        public string DoQuery() {
            // A missing type means Groups. A number outside 0 to 3 still casts but matches no
            // branch, giving an empty string, and a non-numeric value throws.
            QueryType type = (Request.Params["type"] == null ? QueryType.Groups : (QueryType)Convert.ToInt32(Request.Params["type"]));
            // The term parameter must be present; without it this line throws.
            string term = Request.Params["term"].ToString();
            StringBuilder results = new StringBuilder();

            if (type == QueryType.Groups || type == QueryType.All) {
                Groups[] groups = Groups.Find(term, false);
                for (int i = 0; i < groups.Length; i++)
                    results.Append("<result type='group' id='" + groups[i].GroupId + "'><![CDATA[" + groups[i].GroupName + "]]></result>");
            }

            if (type == QueryType.Users || type == QueryType.All) {
                Users[] users = Users.Find(term, false);
                for (int i = 0; i < users.Length; i++)
                    results.Append("<result type='user' id='" + users[i].UserId + "'><![CDATA[" + users[i].UserAccountName + "]]></result>");
            }

            // Mail mode resolves rather than finds. It lists users before groups and emits their
            // mail addresses instead of their names.
            if (type == QueryType.Mail) {
                Users[] users = Users.Resolve(term, false);
                for (int i = 0; i < users.Length; i++)
                    results.Append("<result type='user' id='" + users[i].UserId + "'><![CDATA[" + users[i].UserMail + "]]></result>");

                Groups[] groups = Groups.Resolve(term, false);
                for (int i = 0; i < groups.Length; i++)
                    results.Append("<result type='group' id='" + groups[i].GroupId + "'><![CDATA[" + groups[i].GroupMail + "]]></result>");
            }

            return results.ToString();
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
