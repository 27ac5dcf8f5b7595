/*
 * Runs the request's calls in export mode and writes their XML output into the page's root
 * control, only on non-postback loads. Page_Load reads the query parameters into fields and sets
 * Util.DebugMode before handleRequest uses them. Afterwards it appends the trace when debugging
 * and deletes the session's entry through SQLSessionManager. Each call's data XML is kept in
 * session under call_ plus its Id, so a later request for that call with ControlCache set passes
 * the stored node back to Parse.
 */
using System;
using System.ComponentModel;
using System.Xml;

using System.Web.SessionState;
using System.Web;
using System.Web.Profile;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using CardioLog.API;

namespace CardioLog.Data {
    public class Migrated_data : data, System.Web.SessionState.IRequiresSessionState
    {
        private string xml = string.Empty;
        private Guid entityId = Guid.Empty;
        private string username = string.Empty;
        /// <summary>
        /// int.MinValue marks that no treeType was sent.
        /// </summary>
        private int treeType = int.MinValue;
        /// <summary>
        /// When true, handleRequest still builds the calls and sets HideError on each, but parses
        /// none of them.
        /// </summary>
        private bool ignoreQuery = false;

        protected System.Web.UI.HtmlControls.HtmlGenericControl root;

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
                root.Attributes.Add("d", new DateTime(2006, 2, 8, 8, 38, 7).ToString("dd/MM/yyyy"));
                // DebugMode is set explicitly on every load, to false as well as to true.
                if (Request.Params["debugMode"] != null && Request.Params["debugMode"] == "true") {
                    Util.DebugMode = true;
                } else {
                    Util.DebugMode = false;
                }
                
                xml = Request.Params["xml"];
                username = Request.Params["username"];
                // A present but malformed entityId makes the Guid constructor throw, and a
                // non-numeric treeType makes Convert.ToInt32 throw; neither is caught here.
                entityId = Request.Params["entityId"] != null ? new Guid(Request.Params["entityId"]) : Guid.Empty;
                treeType = Request.Params["treeType"] != null ? Convert.ToInt32(Request.Params["treeType"]) : Int32.MinValue;
                if (Request.Params["hideError"] != null && Request.Params["hideError"] == "true")
                    hideError = true;   

                if (Request.Params["ignoreQuery"] != null && Request.Params["ignoreQuery"] == "true") {
                    ignoreQuery = true;
                }
                            
                handleRequest();
                if (Util.DebugMode) {
                    HtmlGenericControl trace = new HtmlGenericControl("trace");
                    // The trace is wrapped in CDATA so markup characters in it are kept as text
                    // inside the XML output.
                    trace.InnerHtml = "<![CDATA[" + Util.Trace + "]]>";
                    root.Controls.Add(trace);
                }
                SQLSessionManager.Delete(Session.SessionID);
            }
        }

        private void handleRequest() {
            // catchErrors is on unless the parameter is present with a value other than true; for
            // example, catchErrors=false turns it off.
            RequestHandler rh = new RequestHandler(xml, username, entityId, treeType, Request.Params["catchErrors"] == null || Request.Params["catchErrors"] == "true");
            rh.Type = RequestHandler.RequestType.Export;
            for (int i = 0; i < rh.Calls.Count; i++) {
                Call currentCall = (Call)rh.Calls[i];
                currentCall.HideError = hideError;

                if (!ignoreQuery) {
                    if (!currentCall.ControlCache) {
                        currentCall.Parse(username, entityId, treeType, Call.ParseType.XML, root);
                        // This stored node is what the ControlCache branch reads back; if no
                        // earlier request stored it, the session lookup yields null.
                        Session["call_" + currentCall.Id] = currentCall.DataXml;
                    } else {
                        currentCall.Parse(username, entityId, treeType, Call.ParseType.XML, root, true, String.Empty, (XmlNode)Session["call_" + currentCall.Id]);
                    }
                }
            }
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
