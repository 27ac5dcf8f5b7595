/*
 * Turns the request's calls into a spreadsheet export. Page_Load reads the format, xml, username,
 * entityId, treeType and exportTitle parameters, first rewriting the call XML through
 * exportMaxResults. That rewrite caps report rows and sets the action of any call that has one to
 * export. handleRequest then adds Office spreadsheet namespaces to root and has each call parse
 * itself in XLS form with a numbered prefix. It then builds FileName from a timestamp and the
 * title.
 */
using System;
using System.ComponentModel;
using System.IO.Compression;
using System.Xml;
using System.Security.Cryptography;

using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using System.Text;
using CardioLog.API;

namespace CardioLog.Data {
    public class export : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        private string xml = string.Empty;
        private Guid entityId = Guid.Empty;
        private string username = string.Empty;
        private int treeType = int.MinValue;
        private string title = string.Empty;

        public string Format = "xml";
        public string FileName = string.Empty;
        public StringBuilder output = new StringBuilder(string.Empty);

        protected HtmlGenericControl company;
        protected HtmlGenericControl root;
        protected HtmlGenericControl created;
        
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

            if (!IsPostBack) {
                         
                Format = (Request.Params["format"] != null) ? Request.Params["format"] : "xml";
                                                
                xml = Request.Params["xml"];
                xml = exportMaxResults(xml);                
                
                username = Request.Params["username"];
                entityId = Request.Params["entityId"] != null ? new Guid(Request.Params["entityId"]) : Guid.Empty;
                treeType = Request.Params["treeType"] != null ? Convert.ToInt32(Request.Params["treeType"]) : Int32.MinValue;
                title = Request.Params["exportTitle"] != null ? Request.Params["exportTitle"] : "";
                handleRequest();
            }
        }

        private string exportMaxResults(string xml) {
            XmlDocument doc = new XmlDocument();
            // With no resolver, DTDs and external references named in the posted XML are not
            // fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlNodeList calls = doc.SelectNodes("//call");
            for (int i = 0; i < calls.Count; i++) {
                XmlNode call = calls[i];
                string controlType = (call.Attributes["controlType"] != null) ? call.Attributes["controlType"].Value : String.Empty;                
                if (controlType != String.Empty) {                                        
                    // Only the first maxrows under a Report call is changed, and it becomes 100
                    // whatever it held; calls with any other control type keep their row limit.
                    if (controlType == "Report" && call.SelectSingleNode(".//maxrows") != null) {
                        call.SelectSingleNode(".//maxrows").InnerText = "100";
                    }
                }
                
                string actionParam = call.Attributes["action"] != null ? call.Attributes["action"].Value : String.Empty ;
                // A call with no action attribute, or an empty one, is left as it is rather than
                // given export.
                if (actionParam != String.Empty) {
                    call.Attributes["action"].Value = "export";
                }
            }
            return doc.OuterXml;
        }

		private string lpad(string value) {
			// Pads one-character numbers to two, so 7 becomes 07 and 12 stays 12; the year is not
			// passed through here.
			if (value.Length == 1) {
				return "0" + value;
			}
			return value;
		}

        private string getCurrentDate() {
            DateTime date = DateTime.Now;
            // Builds (yyyyMMdd HHmmss) from local server time, followed by a space; at 9:05:03 the
            // time part reads 090503.
            return ("(" +
                date.Year +
                lpad(date.Month.ToString()) +
                lpad(date.Day.ToString()) +
                " " +
                lpad(date.Hour.ToString()) +
                lpad(date.Minute.ToString()) +
                lpad(date.Second.ToString()) +
                ") ");
        }

        private void handleRequest() {     
            RequestHandler rh = new RequestHandler(xml, username, entityId, treeType, Request.Params["catchErrors"] == null || Request.Params["catchErrors"] == "true");
            rh.Type = RequestHandler.RequestType.Export;
            // The company element gets a fixed name, independent of the request.
            company.InnerText = "Dordalio";
            root.Attributes.Add("xmlns:o", "urn:schemas-microsoft-com:office:office");
            root.Attributes.Add("xmlns:x", "urn:schemas-microsoft-com:office:excel");
            root.Attributes.Add("xmlns:ss", "urn:schemas-microsoft-com:office:spreadsheet");
            root.Attributes.Add("xmlns:html", "http://www.w3.org/TR/REC-html40");
			// Each call's prefix is its one-based position plus a dot, so the third call gets 3.
			// as its prefix.
			for (int i = 0; i < rh.Calls.Count; i++) {
				((Call)rh.Calls[i]).Parse(username, entityId, treeType, Call.ParseType.XLS, root, false, (i + 1) + ".");
			}
            // Titles over 70 characters are cut to their first 70. With the space that
            // getCurrentDate already appends, two spaces separate the timestamp from the title.
            FileName = getCurrentDate() + " " + (title.Length > 70 ? title.Substring(0, 70) : title);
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
    }
}
