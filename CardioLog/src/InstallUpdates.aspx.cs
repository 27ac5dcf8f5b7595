/*
 * Reads query-string values that describe an available update (edition, current and offered
 * version, 32- and 64-bit download paths, a connection flag and a required flag) and derives
 * download file names and an updates-page link from them. On the first request it shows either the
 * connected or the not-connected placeholder and sets the title. When the update is required, the
 * save cell is hidden and the required notice is shown. On postback it either switches off update
 * checking in GlobalSettings or records when the user was last asked in session state, then
 * redirects to index.aspx.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog.API;

public class InstallUpdates : System.Web.UI.Page
{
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

    #region Controls

        protected HtmlHead Head1;
        protected Label txtRequired;
        protected HtmlTableCell btnSave;
        protected PlaceHolder phConnected;
        protected CheckBox chkNoUpdates;
        protected PlaceHolder phNotConnected;
        protected HtmlForm Form1;
        #endregion Controls

    #region Member

        public string Edition;
        public string CurrentVersion;
        public string AvailableVersion;
        public string Pathx32;
        public string Pathx64;
        public string Pathx32FileName;
        public string Pathx64FileName;
        public string MainTitle;
        public string UpdatesPagePath;
        public bool IsRequired;
        public bool IsConnected;
        #endregion Member

        #region Controls Events

        protected void Page_Load(object sender, System.EventArgs e)
        {
            // Only the exact value "1" counts as connected; a missing parameter or any other value
            // gives false.
            IsConnected = Request.Params["c"] != null ? Request.Params["c"] == "1" ? true : false : false;
            Edition = Request.Params["e"] != null ? Request.Params["e"] : "";
            CurrentVersion = Request.Params["v"] != null ? Request.Params["v"] : "";
            // A missing or empty "uv" is shown as "Unavailable" rather than as a blank version.
            AvailableVersion = (Request.Params["uv"] != null && Request.Params["uv"] != "" ? Request.Params["uv"] : "Unavailable");
            Pathx32 = Request.Params["p32"] != null ? Request.Params["p32"] : "";
            Pathx64 = Request.Params["p64"] != null ? Request.Params["p64"] : "";
            // Keeps the text after the last "/", e.g. "x/y/setup.msi" gives "setup.msi"; with no
            // "/" LastIndexOf is -1, so the whole path (or an empty string) is kept.
            Pathx32FileName = Pathx32.Substring(Pathx32.LastIndexOf("/") + 1);
            Pathx64FileName = Pathx64.Substring(Pathx64.LastIndexOf("/") + 1);
            string updatesPagePath = GlobalSettings.Get("CardioLog", "ProductEditionsPath");
            // The whole settings path is lowercased before the replace, so the replace only
            // matches a lowercase file name and the resulting link is lowercase too.
            updatesPagePath = updatesPagePath.ToLower().Replace("cardiologeditions.xml", "updates.asp");
            UpdatesPagePath = updatesPagePath + "?e=" + Edition;

            // Parsed like the connection flag: only "1" marks the update as required.
            IsRequired = Request.Params["r"] != null ? Request.Params["r"] == "1" ? true : false : false;

            if (!IsPostBack) 
            {
                if (IsConnected)
                {
                    phNotConnected.Visible = false;
                    phConnected.Visible = true;
                    MainTitle = "A New Product Version is Available";
                    if (IsRequired)
                    {
                        btnSave.Visible = false;
                        txtRequired.Visible = true;
                    }
                    else
                    {
                        btnSave.Disabled = false;
                        txtRequired.Visible = false;
                    }
                    

                }
                else
                {
                    phConnected.Visible = false;
                    phNotConnected.Visible = true;
                    MainTitle = "Unable to Connect to the Internet";
                }
            }
            else
            {
                // On postback the checkbox holds the value the user submitted, which decides
                // between disabling checks and just postponing them.
                if (chkNoUpdates.Checked)
                {
                    // Don't check for updates anymore
                    GlobalSettings.Set("CardioLog","CheckUpdates","0");
                    // Redirect
                   
                    Response.Redirect("index.aspx");
                }
                else
                {
                    // Stores the current time in the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss)
                    // and clears the "cu" flag.
                    Session["cud"] = DateTime.Now.ToString("s");
                    Session["cu"] = false;
                    Response.Redirect("index.aspx");
                }
            }
        }
        #endregion

    }
