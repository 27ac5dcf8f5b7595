/*
 * Prepares the values needed to export a report or chart as a web part definition file. On the
 * first request it reads the entity, control, type and title from the request. It then picks a
 * height by control type, builds a time-stamped .dwp file name and builds a URL to the web part
 * page. Results sit in public fields with defaults, which stay unchanged on postback or when
 * entityId or controlId is missing.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog.API;

namespace CardioLog.ReportCenter
{
    public partial class exportWP : System.Web.UI.Page
    {
        public string Type=EntityType.Report.ToString();
        public string ControlName=string.Empty;
        public string ControlType=string.Empty;
        public string ReportURL = string.Empty;
        public string FileName = string.Empty;
        /// <summary>
        /// Default height; Page_Load switches it to 280px for charts and 360px for reports.
        /// </summary>
        public string Height="300px";

        protected System.Web.UI.HtmlControls.HtmlGenericControl root;

        public string ConnectedUserName;
        public string EntityId;
        public string ControlId;
        public bool Frameless;
        DateTime currReportDate = DateTime.MinValue;
        #region "Page Properties"

        
        protected DefaultProfile   Profile  { 
            get { return (DefaultProfile)Context.Profile;}
        }

        protected HttpApplication  ApplicationInstance {
            get { return Context.ApplicationInstance; }
        }



        #endregion
        /// <summary>
        /// Pads a one-character value to two characters, so 7 becomes 07; longer values are
        /// returned unchanged.
        /// </summary>
        private string lpad(string value){
            if (value.Length==1)
            {return "0"+value;}
            return value;
        }
        private string getCurrentDate()
        {
            DateTime time=System.DateTime.Now;
            // Yields a prefix in the form (yyyyMMdd HHmmss) with a trailing space; at 9:05:07 the
            // time part reads 090507.
            return "("+time.Year.ToString()+lpad(time.Month.ToString())+lpad(time.Day.ToString())+" "+lpad(time.Hour.ToString())+lpad(time.Minute.ToString())+lpad(time.Second.ToString())+") ";
        }
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!IsPostBack && Request.Params["entityId"]!=null &&!Request.Params["entityId"].Equals(string.Empty) && Request.Params["controlId"]!=null && !Request.Params["controlId"].Equals(string.Empty))
            {
                EntityId=Request.Params["entityId"];
                ControlId=Request.Params["controlId"];
                ControlType=Request.Params["controlType"];
                if (ControlType=="Chart"){
                    Height="280px";
                }
                else if (ControlType=="Report"){
                    Height="360px";
                }
                // Only the exact string true enables frameless mode.
                Frameless=Request.Params["frameless"]=="true"?true:false;
                ConnectedUserName=Request.ServerVariables["LOGON_USER"].ToString();
                ControlName=Request.Params["title"];
                // A title of Visits with type Chart gives the time prefix followed by
                // Visits-Chart_WP.dwp.
                FileName=getCurrentDate()+ControlName+"-"+ControlType+"_WP.dwp";
                // Frameless mode appends only the frameless flag; otherwise the whole incoming
                // query string is appended. CardioLogRoot is joined by plain concatenation, so it
                // needs a trailing slash.
                ReportURL=System.Configuration.ConfigurationSettings.AppSettings["CardioLogRoot"]+"ReportCenter/WPindex.aspx?wpmode=1&wpid="+ControlId+(Frameless?"&frameless=true":"&"+Request.QueryString.ToString());
                // The URL is decoded after assembly, so encoded characters from the appended query
                // string come back unescaped.
                ReportURL=Server.UrlDecode(ReportURL);
            }
        }
        #region Web Form Designer
        override protected void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);
        }
            
        private void InitializeComponent()
        {    
        }
        #endregion
    }
}
