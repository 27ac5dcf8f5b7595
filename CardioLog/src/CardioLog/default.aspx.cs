/*
 * Builds the main console page. On load it checks the license and the registration code, may add a
 * hidden iframe that checks for product updates, decides whether to show the configuration wizard
 * or a page-views quota alert, and records the logged-on user and the reports tree. Page_Load
 * fills the public fields used for output (GetUpdatesHTML, ConfigWizHTML, ShowWiz, UserName,
 * EncodedUserName, FirstReportId). drawReportsTree needs vtReportsTree and FirstReportId, so it
 * must run after Page_Load. Wizard flags are kept in GlobalSettings, earlier update-check results
 * come from Session, and one PageViewsQuota object is shared through the application Cache.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog.API;
using System.Text;
using CardioLog.API.ProductLicense;
using CardioLog.API.ErrorLoggers;
using System.Data.SqlClient;
using ErrorLog = CardioLog.API.ErrorLoggers.Log;

namespace CardioLog
{
    /// <summary>
    /// Summary description for index.
    /// </summary>
    public class index : System.Web.UI.Page
    {

        #region Protected Parameters
        protected System.Web.Profile.DefaultProfile Profile
        {
            // The cast throws InvalidCastException if the context profile is not a DefaultProfile.
            get { return (System.Web.Profile.DefaultProfile)Context.Profile; }
        }

        protected System.Web.HttpApplication ApplicationInstance
        {
            get { return Context.ApplicationInstance; }
        }
        #endregion Protected Parameters

        #region Members

        /// <summary>
        /// Set near the end of Page_Load. drawReportsTree reads its Root, so it must not be called
        /// before Page_Load.
        /// </summary>
        private VTManager vtReportsTree;
        /// <summary>
        /// Filled only when update checks are on, and used only to build InstallUpdates query
        /// strings.
        /// </summary>
        private string edition = string.Empty;
        private string currentVersion = string.Empty;
        /// <summary>
        /// Read from settings at the end of Page_Load. drawEntry compares each report's Id with it
        /// as a string to mark one link with the element id firstReport.
        /// </summary>
        public string FirstReportId = string.Empty;
        /// <summary>
        /// Holds the wizard overlay markup. The quota check later in Page_Load replaces it whenever
        /// it builds an alert link, so the quota alert takes priority over the wizard.
        /// </summary>
        public string ConfigWizHTML = string.Empty;
        /// <summary>
        /// Stays empty unless update checks are on, the registration code is valid and not the
        /// admin code, and no same-day result is cached in Session.
        /// </summary>
        public string GetUpdatesHTML = string.Empty;
        /// <summary>
        /// Compared against one fixed token value in several places. Whether it matches decides the
        /// redirects and the registration branch.
        /// </summary>
        private string productExpiration = string.Empty;
        private string regCode;
        /// <summary>
        /// Both flags are true only when the stored setting is exactly "1".
        /// </summary>
        private bool checkUpdates;
        private bool launchWizard;

        #endregion

        #region Public Parameters

        public string UserName;
        public string EncodedUserName;
        public bool FirstTime;
        /// <summary>
        /// Set to true whenever ConfigWizHTML has been filled during this load.
        /// </summary>
        public bool ShowWiz;

        #endregion

        #region Controls Events


        protected void Page_Load(object sender, System.EventArgs e)
        {          
            // The try covers only the license and update-check logic. A SqlException sends the
            // user to the error page with the URL-encoded message. Response.Redirect(string) ends
            // the response with a ThreadAbortException, which this catch does not handle.
            try
            {
                // Reloads the enabled log levels on every request, so the Debug checks below
                // follow the current configuration.
                ErrorLog.LogTypes = ErrorLog.GetLogTypes();

                productExpiration = GlobalSettings.Get("CardioLog","ProductExpirationDate");
                // Unless the request carries runonce, any stored expiration value other than the
                // token sends the user to the license permissions page.
                if (Request.Params["runonce"] == null && productExpiration != "vOQntiaf5cTwyABKoA2QSQ==") 
                    {
                        Response.Redirect("/CardioLogLite/Management/ProductLicense/LicenseConfigurePermissions.aspx?redir=1");
                    }
                    
                if (!ProductFeatures.IsValidProductLicense)
                {
                    if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                    {
                        Util.WriteLog("Invalid product license. Redirecting to LicenseExpired.");
                    }
                    Response.Redirect("/CardioLogLite/LicenseExpired.aspx");
                }
                // Get product's edition
                LicenseInfo.CardioLogProductEdition productEdition = Edition.GetProductEdition();

                // A missing or null setting gives false, because only the exact string "1" gives
                // true.
                checkUpdates = GlobalSettings.Get("CardioLog", "CheckUpdates") == "1" ? true : false;
                launchWizard = GlobalSettings.Get("Wizard", "LaunchWizard") == "1" ? true : false;

                // Read once here and reused by the update-check branches and by the registration
                // branch after the try.
                regCode = Registration.GetRegistrationCode();

                if (checkUpdates)
                {
                    if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                    {
                        Util.WriteLog("Checking for updates.");
                    }

                    edition = GlobalSettings.Get("License", "ProductName");
                    currentVersion = GlobalSettings.Get("CardioLog", "Version");
                    bool isConnected = true;
                    // A Session value of "0" under "a" turns off both redirects to InstallUpdates
                    // that reuse cached results.
                    if (Session["a"] != null && Session["a"].ToString() == "0")
                    {
                        // Unable to connect.
                        isConnected = false;
                    }

                    // Has this program already checked within 24 hrs?
                    if (Session["cu"] != null && Session["cud"] != null)
                    {
                        // Convert.ToDateTime throws FormatException if the stored value cannot be
                        // parsed as a date.
                        DateTime checkDate = Convert.ToDateTime(Session["cud"]);
                        DateTime checkDateFloor = checkDate.Date;

                        // Only the calendar dates are compared. A check at 23:59 yesterday and a
                        // request at 00:01 today count as different days, so the code takes the
                        // else branch below.
                        if (checkDateFloor.CompareTo(DateTime.Now.Date) == 0)
                        {
                            // Same day - don't bother - use the information from the last check in the session cache.
                            if (Session["cu"].ToString() == "True" && Session["uv"] != null && Session["p32"] != null && Session["p64"] != null && Session["r"] != null)
                            {
                                // The cached update version "uv" is compared as a string with the
                                // installed version. Any difference, such as "2.0" against "2.1",
                                // redirects with the cached package and release values; equal
                                // strings stay on this page.
                                if (currentVersion != Session["uv"].ToString() && isConnected)
                                {
                                    if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                                    {
                                        Util.WriteLog("Cache redirect to InstallUpdates.");
                                    }
                                    Response.Redirect("InstallUpdates.aspx?c=" + Session["c"].ToString() + "&e=" + edition + "&v=" + currentVersion + "&uv=" + Session["uv"].ToString() + "&p32=" + Session["p32"].ToString() + "&p64=" + Session["p64"].ToString() + "&r=" + Session["r"].ToString());
                                }
                            }
                            else
                            {
                                // Unable to connect this session
                                if (Session["c"] != null && Session["c"].ToString() == "0" && isConnected)
                                {
                                    // The uv, p32, p64 and r values are concatenated without
                                    // ToString, so a missing Session value becomes an empty string
                                    // in the query.
                                    Response.Redirect("InstallUpdates.aspx?c=" + Session["c"].ToString() + "&e=" + edition + "&v=" + currentVersion + "&uv=" + Session["uv"] + "&p32=" + Session["p32"] + "&p64=" + Session["p64"] + "&r=" + Session["r"]);
                                }
                            }
                        }
                        else
                        {
                            //  Not the same day...
                            if (Registration.IsValidRegistrationCode(regCode) && regCode != Registration.AdminCode)
                            {
                                // Last check was not today
                                if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                                {
                                    Util.WriteLog("Creating the Product Updates iframe.");
                                }
                                // The update path decides the separator below. A path with no
                                // query string gets "?rid=…", and one that already contains "?"
                                // gets "&rid=…".
                                string updatePath = GlobalSettings.Get("CardioLog", "ProductUpdatePath");
                                StringBuilder html = new StringBuilder();
                                html.Append("<iframe style='display:none' src='");
                                html.Append(updatePath);
                                if (updatePath.IndexOf("?") > -1) {
                                    html.Append("&");
                                }
                                else {
                                    html.Append("?");
                                }
                                html.Append("rid=" + Registration.GetRegistrationCode());
                                // Sends the edition as the enum's integer value, not its name.
                                html.Append("&e=" + (int)productEdition);
                                html.Append("&v=" + currentVersion);
                                // With the wizard off, c=1 is sent alone. With it on, c=0 is
                                // followed by the stored AgentConfigured and TreeConfigured flags,
                                // which the wizard block below writes.
                                if (!launchWizard)
                                    html.Append("&c=1");
                                else
                                {
                                    // Agent and Tree Configuration details if wizard is enabled
                                    html.Append("&c=0");
                                    html.Append("&a=" + GlobalSettings.Get("Wizard", "AgentConfigured").ToString());
                                    html.Append("&t=" + GlobalSettings.Get("Wizard", "TreeConfigured").ToString());
                                }
                                html.Append("'></iframe>");
                                // The iframe is hidden with display:none, so only its request
                                // matters and nothing is shown to the user.
                                GetUpdatesHTML = html.ToString();
                            }
                        }
                    }
                    else
                    {
                        // This runs when Session has no cached check result. It builds the same
                        // hidden iframe with the same query rules as the different-day branch
                        // above.
                        if (Registration.IsValidRegistrationCode(regCode) && regCode != Registration.AdminCode)
                        {
                            // First time this session
                            if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                            {
                                Util.WriteLog("Creating the Product Updates iframe.");
                            }
                            
                            string updatePath = GlobalSettings.Get("CardioLog", "ProductUpdatePath");
                            StringBuilder html = new StringBuilder();
                            html.Append("<iframe style='display:none' src='");
                            html.Append(updatePath);
                            if (updatePath.IndexOf("?") > -1)
                            {
                                html.Append("&");
                            }
                            else {
                                html.Append("?");
                            }
                            html.Append("rid=" + Registration.GetRegistrationCode());
                            html.Append("&e=" + (int)productEdition);
                            html.Append("&v=" + currentVersion);
                            if (!launchWizard) { 
                                // No Agent and Tree Configuration details if wizard is disabled
                                html.Append("&c=1");
                            }
                            else {
                                // Agent and Tree Configuration details if wizard is enabled
                                html.Append("&c=0");
                                html.Append("&a=" + GlobalSettings.Get("Wizard", "AgentConfigured").ToString());
                                html.Append("&t=" + GlobalSettings.Get("Wizard", "TreeConfigured").ToString());
                            }
                            html.Append("'></iframe>");
                            GetUpdatesHTML = html.ToString();
                        }
                    }
                }
            }
            catch (SqlException sqlE)
            {
                // The exception message is URL-encoded so that it stays a single query parameter.
                Response.Redirect("/CardioLogLite/CustomError.aspx?err=appPoolCannotAccessSQL&message=" + Server.UrlEncode(sqlE.Message));
            }

            // Three outcomes. With an invalid code and no token, the user goes to LicenseExpired.
            // With an invalid code and the token present, a new activation code is created and
            // stored. With a valid code, the token is written, so later loads pass the runonce
            // check at the top.
            if (!Registration.IsValidRegistrationCode(regCode) && productExpiration != "vOQntiaf5cTwyABKoA2QSQ==")
            {
                if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                {
                    Util.WriteLog("Invalid registration code (new installation). Redirecting to LicenseExpired.");
                }
                Response.Redirect("/CardioLogLite/LicenseExpired.aspx");
            }
            else if (!Registration.IsValidRegistrationCode(regCode) && productExpiration == "vOQntiaf5cTwyABKoA2QSQ==")
            {
                if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                {
                    Util.WriteLog("Invalid registration code (product upgrade). Creating new activation code.");
                }
                // The new code is stored but regCode is not refreshed. The rest of this request
                // therefore still holds the old value.
                Registration.SetRegistrationCode(Registration.NewActivationCode());
            }
            else
            {
                if (ErrorLog.LogTypes.Contains(ErrorLog.LogLevelTypes.Debug))
                {
                    Util.WriteLog("Setting ProductExpirationDate.");
                }
                GlobalSettings.Set("CardioLog", "ProductExpirationDate", "vOQntiaf5cTwyABKoA2QSQ==");
            }

            // wiz=0 skips all wizard logic, and wiz=1 forces the wizard to show. A missing
            // parameter falls through to the LaunchWizard setting.
            if (Request.Params["wiz"] != "0")
            {
                
                // This local re-reads the setting and hides the field of the same name inside this
                // block.
                bool launchWizard = GlobalSettings.Get("Wizard", "LaunchWizard") == "1" ? true : false;
                
                // Load the configuration wizard if requested
                if (launchWizard || Request.Params["wiz"] == "1")
                {

                    // An empty root tree means the tree is not configured. The stored "0" or "1"
                    // flag is later sent as the t parameter of the update iframe.
                    int treeSize = Util.SPManager.Root.ChildrenCount;

                    // Check if tree is configured
                    if (treeSize == 0)
                        GlobalSettings.Set("Wizard", "TreeConfigured", "0");
                    else // tree configured
                        GlobalSettings.Set("Wizard", "TreeConfigured", "1");

                    // Check if there is any data for the last 24 hours
                    int EventsPeriod = 24;
                    // The look-back window defaults to 24 hours. A stored value such as "48" moves
                    // from to 48 hours before now. A non-numeric value makes Convert.ToInt32
                    // throw, and nothing here catches it.
                    string eventsHoursStr = GlobalSettings.Get("CardioLog", "DefaultEventsPeriod");
                    if (eventsHoursStr != null && eventsHoursStr != "")
                    {
                        EventsPeriod = Convert.ToInt32(eventsHoursStr);
                    }
                    DateTime to = DateTime.Now;
                    DateTime from = to.AddHours(-EventsPeriod);
                    // Adds up the events since from in both tables. One event in either table is
                    // enough to mark the agent as configured.
                    long idsCount = EventLog.Count(from, "", "tab_temp_event_log", false); // Get Count for file events
                    idsCount += EventLog.Count(from, "", "tab_event_log", false); // Count for IDS events

                    // Check if agent configured
                    if (idsCount == 0)
                        GlobalSettings.Set("Wizard", "AgentConfigured", "0");
                    else // Agent Configured
                        GlobalSettings.Set("Wizard", "AgentConfigured", "1");

                    // Only show wizard if needed
                    if (treeSize == 0 || idsCount == 0 || Request.Params["wiz"] == "1")
                    {

                        string step = "Step1";
                        string forced = "1";

                        if (Request.Params["step"] != null)
                        {
                            // The step value is URL-encoded and then appended. For example, step=3
                            // gives "Step3", which loads Step3.aspx; without the parameter the
                            // wizard starts at Step1.
                            step = "Step" + HttpUtility.UrlEncode(Request.Params["step"]);
                        }
                        if (Request.Params["wiz"] == "1")
                        {
                            // Force work wizard from the beginning...
                            forced = "0";
                        }
                        // The wizard page opens in an iframe inside an overlay. The force value is
                        // "0" only when wiz=1 was requested, and "1" when missing configuration
                        // caused the wizard to show.
                        ConfigWizHTML = @"
                                <div class='WIZ_overlayBG WIZ_overlay' id='WIZ_overlay'></div>
                                <div class='WIZ_window' id='WIZ_window'><iframe src='/CardioLogLite/Configuration/" + step + ".aspx?done=true&force=" + forced + "' class='WIZ_iframeContent' id='WIZ_iframeContent' scrolling='no'></iframe></div>\r\n                                ";
                            
                        ShowWiz = true;
                    }
                    else
                    {
                        GlobalSettings.Set("Wizard", "LaunchWizard", "0");
                    }
                }

            }

            // Check if CardioLog Lite has reached quota
            if (Request.Params["wiz"] != "1" && Request.Params["ignoreQuota"] != "1")
            {
                
                PageViewsQuota pvq = null;
                bool isForceCreatePageViewsQuota = true;
                // The cached quota is shared by all sessions. It is reused only if its decrypted
                // QueryDate equals today's year-month string followed by today's day from
                // ConvertToDoubleDigit. An object cached on an earlier day fails this test and is
                // rebuilt.
                if (Cache["PageViewsQuota"] != null)
                {
                    pvq = (PageViewsQuota)Cache["PageViewsQuota"];

                    // Verify PageViewsQuota object is valid, if not force re-creation
                    if (pvq.PageViewsByMonth != null && pvq.QueryDate != null)
                    {
                        string queryDateDecrypted = Crypto.Decrypt(pvq.QueryDate.ToString());

                        if (queryDateDecrypted == Util.GetYearMonth(DateTime.Now) + Util.ConvertToDoubleDigit(DateTime.Now.Day.ToString()))
                        {
                            // data is in cache - object valid - do not force object creation
                            isForceCreatePageViewsQuota = false;
                        }
                    }
                }

                if (isForceCreatePageViewsQuota)
                {
                    // creating PageViewsQuota object
                    DateTime queryDate = DateTime.Now;
                    // Counts page views from the first day of the current month up to now, then
                    // replaces the cache entry.
                    pvq = new PageViewsQuota(DateUtil.GetMonthFloor(queryDate), queryDate);
                    Cache["PageViewsQuota"] = pvq;
                }

                string linkUrl = string.Empty;
                // An exceeded quota always shows the error page. The near-limit alert shows only
                // once per session, because the Session key is set when the alert link is built.
                if (pvq.IsQuotaExceededThisMonth())
                {
                    linkUrl = "/CardioLogLite/LicensePageViewsLimitAlert.aspx?mode=error&quota=" + pvq.GetQuota();
                }
                else if (Session["IsQuotaAlmostExceededThisMonthAlert"] == null && pvq.IsQuotaAlmostExceededThisMonth())
                {
                    linkUrl = "/CardioLogLite/LicensePageViewsLimitAlert.aspx?mode=alert&usage=" + pvq.PageViewsThisMonthPercentage + "&quota=" + pvq.GetQuota();
                    Session["IsQuotaAlmostExceededThisMonthAlert"] = "1"; // show the alert only once per session
                }

                if (!String.IsNullOrEmpty(linkUrl))
                {
                    // Replaces any wizard markup built above, so the quota page takes the overlay
                    // instead.
                    ConfigWizHTML = @"
                                <div class='WIZ_overlayBG WIZ_overlay' id='WIZ_overlay'></div>
                                <div class='WIZ_window' id='WIZ_window'><iframe src='" + linkUrl + "' class='WIZ_iframeContent' id='WIZ_iframeContent' scrolling='no'></iframe></div>\r\n                                ";
                    ShowWiz = true;
                }
            }

            UserName = Request.ServerVariables["LOGON_USER"].ToString();
            // The raw name is converted for use in script through Util.ToJavaScript. UserName
            // keeps the unconverted value.
            EncodedUserName = Util.ToJavaScript(UserName);
            // Loads the reports tree that drawReportsTree renders later.
            vtReportsTree = Util.VTManager("CARDIOLOG_REPORTS", true);

            FirstReportId = GlobalSettings.Get("CardioLogLite", "FirstReportId");
        }


        #endregion
        

        public string drawReportsTree()
        {
            // Renders the whole reports tree from the root at level 0 and wraps it in an outer
            // list.
            return "<ul>" + drawEntry(vtReportsTree.Root, 0, NavigatorType.NavigatorReports) + "</ul>";
        }
        
        /// <summary>
        /// Recursive. A hidden item returns before its children are visited, so its whole subtree
        /// is left out. A report becomes a list item whose link calls callFromTree. A folder
        /// becomes a toggle item unless it is named "Reports". Children are sorted with
        /// NameComparer and rendered in a nested list.
        /// </summary>
        private string drawEntry(SharePointItem item, int level, NavigatorType treeType)
        {
            if (item.Hidden)
            {
                return string.Empty;
            }

            string type = String.Empty;
            type = item.Type.ToString();
            string cssClass = "chart";
            StringBuilder newTreeHtml = new StringBuilder();

            switch (type)
            {
                case "Report":
                    string fName = item.FriendlyName;
                    // A trial report gets " (Trial)" added to its name and the css class "trial"
                    // instead of "chart".
                    if (item.IsTrial)
                    {
                        fName += " (Trial)";
                        cssClass = "trial";
                    }


                    if (item.Id.ToString() == FirstReportId)
                    {
                        // If this is the FirstReportId, then provide the appropriate element id to determine when the treeControl has finish loading. (For page loading.)
                        newTreeHtml.Append("<li class='" + cssClass + "'>");
                        // The title is first encoded as a JavaScript string and then
                        // attribute-encoded, because it sits in a JS string literal inside a
                        // double-quoted onclick attribute.
                        newTreeHtml.Append("<a id='firstReport' class=treeLink href='javascript:void 0;' onclick=\"event.cancelBubble=true;callFromTree('" + type + "', '" + item.Id + "', '" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(item.Title.ToString())) + "' , this);\">");
                        newTreeHtml.Append(HttpUtility.HtmlEncode(fName));
                        newTreeHtml.Append("</a>");
                        newTreeHtml.Append("</li>");
                    }
                    else
                    {
                        newTreeHtml.Append("<li class='" + cssClass + "'>");
                        newTreeHtml.Append("<a class=treeLink href='javascript:void 0;' onclick=\"event.cancelBubble=true;callFromTree('" + type + "','" + item.Id.ToString() + "','" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(item.Title.ToString())) + "', this);\">");
                        newTreeHtml.Append(HttpUtility.HtmlEncode(fName));
                        newTreeHtml.Append("</a>");
                        newTreeHtml.Append("</li>");
                    }
                    break;
                case "Folder":
                    // A folder named "Reports" gets no item of its own, and its children's list
                    // below gets no id.
                    if (item.FriendlyName != "Reports")
                    {
                        newTreeHtml.Append("<li class='folderMinus' onclick=\"toggleFolder('" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(item.FriendlyName)) + "');\">&nbsp&nbsp&nbsp&nbsp&nbsp" + HttpUtility.HtmlEncode(item.FriendlyName) + "</li>");
                    }
                    break;
            }

            if (item.ChildrenCount > 0)
            {
                if (item.FriendlyName == "Reports")
                {
                    newTreeHtml.Append("<ul>");
                }
                else
                {
                    // The list id is the folder name, the same name the folder's item passes to
                    // toggleFolder.
                    newTreeHtml.Append("<ul id='" + HttpUtility.HtmlAttributeEncode(item.FriendlyName) + "'>");
                }
                // Children are sorted by NameComparer before drawing, so siblings appear in that
                // comparer's order.
                SharePointItem[] childrenItems = item.ChildrenByField(new NameComparer());
                foreach (SharePointItem child in childrenItems)
                {
                    newTreeHtml.Append(drawEntry(child, level + 1, treeType));
                }
                newTreeHtml.Append("</ul>");
            }
            return newTreeHtml.ToString();
        }


        /// <summary>
        /// Builds the fixed administration menu as one list. The nested lists from drawServices and
        /// drawUrlMappings are inserted after the scheduling item and after the Url Mappings item.
        /// </summary>
        public string drawAdministrationTree()
        {
            StringBuilder info = new StringBuilder();
            info.Append("<ul>");
            info.Append("<li class='schedule' style='CURSOR:default;'>CardioLog Scheduling Service</li>");
            info.Append(drawServices());
            info.Append("<li class='licensing'><a class='treeLink'  href='javascript:void 0;' onclick=\"callFromTree('Product License','', 'Product License', this)\">Product License</a></li>");
            
            // System Configuration
            info.Append("<li class='adaptor' style='CURSOR:default;'>System Configuration</li>");
            info.Append("<ul>");
            info.Append("<li class='file'><a class='treeLink' href='javascript:void 0;' onclick=\"callFromTree('CardioLog Lite Config Wizard','', 'CardioLog Lite Config Wizard', this);return false;\">CardioLog Lite Config Wizard</a></li>");
            info.Append("<li class='file'><a class='treeLink' href='javascript:void 0;' onclick=\"callFromTree('Reporting Data','', 'Reporting Data', this)\">Reporting Data</a></li>");
            info.Append("</ul>");

            // System Dignostics
            info.Append("<li class='monitoring' style='CURSOR:default;'>System Diagnostics</li>");
            info.Append("<ul>");
            info.Append("<li class='file'><a class='treeLink' href='javascript:void 0;' onclick=\"callFromTree('Monitoring_Service','1010', 'CardioLog Diagnostics Service', this)\">Diagnostics Service</a></li>");
            info.Append("<li class='file'><a class='treeLink' href='javascript:void 0;' onclick=\"callFromTree('Monitoring Dashboard','', 'Diagnostics Dashboard', this)\">Diagnostics Dashboard</a></li>");
            info.Append("</ul>");
            info.Append("<li class='mapping'><a class='treeLink' href='javascript:void 0;' onclick=\"callFromTree('Url Mappings','1001', 'Url Mappings', this)\">Url Mappings</li>");
            info.Append(drawUrlMappings());
            info.Append("</ul>");

            return info.ToString();
        }

        /// <summary>
        /// Reads the offsiteUrl parameter of the OffsiteAgent handler and splits it on '*'. For
        /// example, "a*b*" gives "a", "b" and "", and drawUrlMappings skips the empty entry. Any
        /// exception returns null, and then no mapping list is drawn.
        /// </summary>
        private string[] loadUrlMappings()
        {
            try
            {
                int handlerId = Handlers.GetHandlerIDByName("OffsiteAgent");
                string strOffsites = HandlersParams.Get(handlerId, "offsiteUrl");
                return strOffsites.Split('*');
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one list item whose link passes the handler id and friendly name to callFromTree.
        /// </summary>
        public string drawService(Handlers currService)
        {
            StringBuilder service = new StringBuilder();
            service.Append("<li class='file'><a class='treeLink' href='javascript:void 0;' onclick=\"callFromTree('Service','" + currService.HandlerId + "', '" + currService.HandlerFriendlyName + "', this)\">" + currService.HandlerFriendlyName + "</a></li>");
            return service.ToString();
        }

        /// <summary>
        /// Builds one entry per handler instance by loading its Handlers record. An empty array
        /// returns an empty string with no list element.
        /// </summary>
        public string drawServices()
        {
            HandlersInstances[] services = HandlersInstances.All();
            StringBuilder info = new StringBuilder();

            if (services.Length > 0)
            {
                info.AppendFormat("<ul>");
                foreach (HandlersInstances service in services)
                {
                    Handlers currService = new Handlers(service.HandlerId);
                    info.AppendFormat(drawService(currService));
                }

                info.AppendFormat("</ul>");
            }
            return info.ToString();
        }

        public string drawUrlMappings()
        {
            // A null or empty result from loadUrlMappings leaves the output empty.
            string[] strOffsites = loadUrlMappings();
            StringBuilder info = new StringBuilder();

            if (strOffsites != null && strOffsites.Length > 0)
            {
                info.AppendFormat("<ul>");
                foreach (string currOffsite in strOffsites)
                {
                    if (currOffsite != "")
                        info.AppendFormat(drawOffsite(currOffsite));

                }
                info.AppendFormat("</ul>");
            }
            return info.ToString();
        }

        public string drawOffsite(string currOffsite)
        {
            StringBuilder offsite = new StringBuilder();
            // The same mapping string is used as the callFromTree argument and as the link text.
            offsite.Append("<li class='file'><a class='treeLink' href='javascript:void 0;' onclick=\"callFromTree('Url Mappings','" + currOffsite + "', 'Url Mappings', this)\">" + currOffsite + "</a></li>");
            return offsite.ToString();
        }

        #region Web Form Designer genetated code
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent(); 
            // InitializeComponent runs before base.OnInit, so its setup is done before the base
            // page raises its Init event.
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
