/*
 * Serves category data as child elements of the page's root control. By default it lists each
 * category returned by CategoryCategories.All; with action=getCategoryValues it searches one
 * category's values by the term parameter. Page_Load picks the action from the request and
 * handleAction builds one element per result. Any exception is turned into an error element, so
 * the page still renders.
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
using System.Text.RegularExpressions;

using CardioLog.API;
using CardioLog.API.Categories;

namespace CardioLog.Data {
    public class Categories : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Defaults to getCategories. Page_Load overwrites it from the action parameter before
        /// handleAction reads it, so a missing or empty parameter still lists categories.
        /// </summary>
        private string action = "getCategories";
        
        protected System.Web.UI.HtmlControls.HtmlGenericControl root;
        
        protected void Page_Load(object sender, System.EventArgs e)
        {
            action = Request.Params["action"] == null || Request.Params["action"].Equals(String.Empty) ? "getCategories" : Request.Params["action"];
            try {
                handleAction();
            }catch (Exception ex) {
                // Any exception from handleAction, including the invalid-ID one and a failing ID
                // conversion, becomes an error element holding only the message text.
                HtmlGenericControl errorCtl = new HtmlGenericControl("error");
                errorCtl.InnerText = ex.Message;
                root.Controls.Add(errorCtl);
                errorCtl.Dispose();
            }
        }

        private void handleAction() {
            // An action other than the two cases matches nothing and leaves root with no children.
            switch(action) {
                case "getCategories" :
                    CategoryCategories[] categories = CategoryCategories.All();
                    for (int i = 0; i < categories.Length; i++) {
                        HtmlGenericControl categoryCtl = new HtmlGenericControl("Category");
                        categoryCtl.Attributes.Add("id", categories[i].CategoryId.ToString());
                        categoryCtl.InnerText = categories[i].CategoryDisplayName;
                        root.Controls.Add(categoryCtl);
                        categoryCtl.Dispose();
                    }
                    break;
                case "getCategoryValues":
                    // The pattern matches any non-digit, so 12 passes while 1a or -3 is rejected.
                    // An empty id passes the pattern, but Convert.ToInt32 then throws, and
                    // Page_Load reports that the same way.
                    if (Request.Params["id"] == null || Regex.Match(Request.Params["id"], "[^0-9]").Success) {
                        throw new Exception("Invalid category ID");
                    } else {
                        // A missing term is searched as an empty string.
                        string term = Request.Params["term"] != null ? Request.Params["term"] : "";
                        CategoryCategories category = CategoryCategories.CategoryById(Convert.ToInt32(Request.Params["id"]));
                        CategoryValues[] values = category.Search(term);
                        for (int i = 0; i < values.Length; i++) {
                            HtmlGenericControl valueCtl = new HtmlGenericControl("value");
                            valueCtl.Attributes.Add("id", values[i].ValueId.ToString());
                            valueCtl.InnerText = values[i].ValueName;
                            root.Controls.Add(valueCtl);
                            valueCtl.Dispose();
                        }
                    }
                    break;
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
