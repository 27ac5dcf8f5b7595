/*
 * Serves an ASP.NET page that finds or builds a context-based report and writes its rendered HTML
 * into this response. Page_Load reads the query string into the instance fields in one of two
 * modes: a date-range mode keyed by reportId, startDate, endDate and timeInterval, or a drill-down
 * mode keyed by templateId plus a url or entityId. getContextBasedReport then reuses a stored
 * report found through ContextBasedReports.Find, or creates one by copying a template
 * (createContextBasedReport) or an existing report (createContextBasedReportBasedOnReport) into
 * the CONTEXT_BASED tree and recording it. Each reused or new report is regenerated by an HTTP
 * call to GenerateReports.aspx, and displayReport fetches clreport/index.aspx for it and echoes
 * that HTML. The fields are shared state across these calls, so Page_Load must fill them before
 * any report method runs.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Net;
using System.IO;
using CardioLog.API;
using CardioLog.API.Categories;
using CardioLog.API.ErrorLoggers;
using System.Xml.Schema;

#pragma warning disable 612,618

namespace CardioLog.CLReport
{
    using CLPage = CardioLog.API.CLPage;
    using Users = CardioLog.API.DirectoryServices.Users;
    public partial class contextBasedReport : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
    {
        /// <summary>
        /// Per-request state filled by Page_Load from the query string, or from a stored
        /// ContextBasedReports row, and read by the report methods; an empty string means the
        /// filter was not supplied, and the create methods test against String.Empty rather than
        /// null.
        /// </summary>
        private String url = String.Empty;
        private String userName = String.Empty;
        /// <summary>
        /// categoryId, categoryValueId and categoryValue are set from the query string here, but
        /// createContextBasedReport overwrites all three from reportPrefs when those prefs contain
        /// a categories element.
        /// </summary>
        private String categoryId = String.Empty;
        private String categoryValueId = String.Empty;
        private String categoryValue = String.Empty;
        private String ADUserId = String.Empty;
        private String ADUserName = String.Empty;
        private String ADGroupId = String.Empty;
        private String ADGroupName = String.Empty;
        private String templateId = String.Empty;
        private String entityId = String.Empty;
        private String timeframe = String.Empty;
        private String basedOnReportId = String.Empty;
        private String startDate = String.Empty;
        private String endDate = String.Empty;
        private String timeInterval = String.Empty;
        /// <summary>
        /// XML prefs copied from a stored context-based report; only the date-range branch of
        /// Page_Load sets it, so in drill-down requests it stays empty and the prefs overrides in
        /// createContextBasedReport are skipped.
        /// </summary>
        private string reportPrefs = String.Empty;
        /// <summary>
        /// Typed accessors that cast the current HttpContext profile and application to the
        /// concrete ASP.NET types, hiding the base Page members of the same name.
        /// </summary>
        protected new System.Web.Profile.DefaultProfile Profile
        {
            get
            {
                return ((System.Web.Profile.DefaultProfile)(this.Context.Profile));
            }
        }
        protected new System.Web.HttpApplication ApplicationInstance
        {
            get
            {
                return this.Context.ApplicationInstance;
            }
        }
        /// <summary>
        /// Drives the whole request on first load only; a postback skips every step and writes
        /// nothing. Any exception from the report methods, including the ApplicationExceptions they
        /// wrap, ends up in the catch at the bottom, which logs it and writes an HTML-encoded
        /// message instead of the report.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // Refreshes the enabled log levels before any Log.LogTypes.Contains check below,
                // so the Info logging in every method of this page follows the current setting.
                Log.LogTypes = Log.GetLogTypes();

                if (!IsPostBack)
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Start CLReport\\ContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                    // Date-range mode requires all four parameters; if any one is missing the
                    // request is treated as a drill-down, which then demands templateId and a url
                    // or entityId.
                    if (Request.Params["reportId"] != null && Request.Params["startDate"] != null &&
                        Request.Params["endDate"] != null && Request.Params["timeInterval"] != null)
                    {
                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Handle 'Set Date Range'", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        this.basedOnReportId = Request.Params["reportId"];
                        // Guid.Empty with timeframe "0" marks a custom date range;
                        // getContextBasedReport uses an empty entityId to choose copying an
                        // existing report over copying a template.
                        this.entityId = System.Guid.Empty.ToString();
                        this.timeframe = "0";
                        this.startDate = Request.Params["startDate"];
                        this.endDate = Request.Params["endDate"];
                        this.timeInterval = Request.Params["timeInterval"];

                        // The reportId is looked up as a previously created context-based report.
                        // When it is found, its template, entity, user and prefs replace the
                        // defaults, so a report first built from a template is rebuilt from that
                        // template with the new dates. When it is not found, reportId itself is
                        // used as the template id, which leads getContextBasedReport to copy that
                        // report from CARDIOLOG_REPORTS.
                        ContextBasedReports contextBasedReportItem = ContextBasedReports.GetById(new System.Guid(this.basedOnReportId));
                        if (contextBasedReportItem != null)
                        {
                            this.basedOnReportId = contextBasedReportItem.TemplateId.ToString();
                            // A stored report created by createContextBasedReportBasedOnReport has
                            // Guid.Empty as its entity, so it keeps the copy-a-report path; one
                            // created from a template carries its first entity id and takes the
                            // template path.
                            this.entityId = contextBasedReportItem.EntityId.ToString();
                            this.userName = contextBasedReportItem.UserName;
                            this.reportPrefs = contextBasedReportItem.Prefs;
                        }

                        this.templateId = this.basedOnReportId;
                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Template ID - " + this.templateId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                    }
                    else
                    {
                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Handle 'Drill Down'", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        string ivalue = string.Empty;
           
                        // At least one source is required: either the entity id directly, or a url
                        // that is resolved to an entity further down.
                        if ((Request.Params["url"] == null) && (Request.Params["entityId"] == null))
                        {
                            throw new System.ApplicationException("missing url or entity id");
                        }
                        if (Request.Params["templateId"] == null)
                        {
                            throw new System.ApplicationException("missing templateId");
                        }

                        // Reaching here means entityId is absent, so the earlier check guarantees
                        // url is present and Request.Params["url"] cannot be null.
                        if (Request.Params["entityId"] == null)
                        {
                            ivalue = (!Request.Params["url"].Equals(string.Empty) ? Request.Params["url"] : string.Empty);
                            if (ivalue != string.Empty)
                                this.url = ivalue.Substring(0, ivalue.IndexOf(","));
                        }

                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info) && this.url != string.Empty)
                            Util.WriteLog("For Source - " + this.url, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        // A userName parameter and the AD filters are mutually exclusive here:
                        // uid, un, gid and gn are read only when userName is absent. Empty values
                        // leave the field at String.Empty, which later code treats as no filter.
                        if (Request.Params["userName"] != null)
                        {
                            ivalue = (!Request.Params["userName"].Equals(string.Empty) ? Request.Params["userName"] : string.Empty);
                            if (ivalue != string.Empty)
                                this.userName = ivalue;

                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info) && this.userName != string.Empty)
                                Util.WriteLog("For User Name - " + this.userName, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                        }
                        else
                        {
                            if (Request.Params["uid"] != null)
                            {
                                ivalue = (!Request.Params["uid"].Equals(string.Empty) ? Request.Params["uid"] : string.Empty);
                                if (ivalue != string.Empty)
                                {
                                    this.ADUserId = ivalue;
                                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                        Util.WriteLog("AD User ID Filter - " + this.ADUserId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                                }
                            }

                            if (Request.Params["un"] != null)
                            {
                                ivalue = (!Request.Params["un"].Equals(string.Empty) ? Request.Params["un"] : string.Empty);
                                if (ivalue != string.Empty)
                                {
                                    this.ADUserName = ivalue;
                                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                        Util.WriteLog("AD User Name Filter - " + this.ADUserName, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                                }
                            }

                            if (Request.Params["gid"] != null)
                            {
                                ivalue = (!Request.Params["gid"].Equals(string.Empty) ? Request.Params["gid"] : string.Empty);
                                if (ivalue != string.Empty)
                                {
                                    this.ADGroupId = ivalue;
                                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                        Util.WriteLog("AD Group ID Filter - " + this.ADGroupId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                                }
                            }

                            if (Request.Params["gn"] != null)
                            {
                                ivalue = (!Request.Params["gn"].Equals(string.Empty) ? Request.Params["gn"] : string.Empty);
                                if (ivalue != string.Empty)
                                {
                                    this.ADGroupName = ivalue;
                                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                        Util.WriteLog("AD Group Name Filter - " + this.ADGroupName, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                                }
                            }
                        }

                        if (Request.Params["categoryId"] != null)
                        {
                            ivalue = (!Request.Params["categoryId"].Equals(string.Empty) ? Request.Params["categoryId"] : string.Empty);
                            if (ivalue != string.Empty)
                                this.categoryId = ivalue;
                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info) && this.categoryId != string.Empty)
                                Util.WriteLog("For Category ID - " + this.categoryId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                        }

                        // The category value is given as text and translated to its value id,
                        // which createContextBasedReport later writes into the prefs XML and
                        // passes to the template copy.
                        if (Request.Params["categoryValue"] != null)
                        {
                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info) && this.categoryId != string.Empty)
                                Util.WriteLog("Getting category value", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                            ivalue = (!Request.Params["categoryValue"].Equals(string.Empty) ? Request.Params["categoryValue"] : string.Empty);
                            if (ivalue != string.Empty)
                            {
                                this.categoryValue = ivalue;

                                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                    Util.WriteLog("Category Value - " + this.categoryValue, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                                // categoryId must also be present and hold an integer for this
                                // lookup to work; SearchExact may return several matches, and only
                                // the first one's ValueId is kept.
                                CategoryCategories category = CategoryCategories.CategoryById(Convert.ToInt32(this.categoryId));
                                CategoryValues[] categoryValues = category.SearchExact(this.categoryValue);
                                this.categoryValueId = categoryValues[0].ValueId.ToString();

                                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                    Util.WriteLog("Category Value ID - " + this.categoryValueId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                            }
                        }

                        // templateId is known to be non-null because of the check at the start of
                        // this branch; an empty value is kept as empty and would fail later when
                        // parsed as a Guid.
                        this.templateId = (!Request.Params["templateId"].Equals(string.Empty) ? Request.Params["templateId"] : string.Empty);
                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Template ID - " + this.templateId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        SharePointItem sourceItem = null;
                        // A comma-separated entityId names several sources; no single SharePoint
                        // item is looked up for it, so sourceItem stays null and the entity type
                        // must come from the category or user filter.
                        if (Request.Params["entityId"] != null)
                        {
                            this.entityId = Request.Params["entityId"];
                            if (!entityId.Contains(","))
                            {
                                sourceItem = Util.SPManager.Object(new System.Guid(this.entityId));
                                if (sourceItem == null)
                                {
                                    throw new System.ApplicationException("Invalid entity id, missing sharepoint item");
                                }
                            }
                        }
                        else if (this.url != string.Empty)
                        {
                            // The url is resolved through the SharePoint manager's indexer, and
                            // the found item's id becomes entityId so that later steps work with
                            // an id in both cases.
                            sourceItem = Util.SPManager[this.url];
                            if (sourceItem != null)
                            {
                                this.entityId = sourceItem.Id.ToString();
                            }
                            else
                            {
                                throw new System.ApplicationException("Invalid url, missing sharepoint item");
                            }
                        }

                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Source ID - " + this.entityId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        // Entity type is chosen by priority: a category filter wins over a user
                        // filter, which wins over the source item's own type. For a multi-entity
                        // request with neither filter, entityType stays null.
                        EntityType entityType = null;
                        if (this.categoryId != string.Empty)
                            entityType = EntityType.Category;
                        else if (this.userName != string.Empty)
                            entityType = EntityType.User;
                        else if (sourceItem != null)
                            entityType = sourceItem.Type;

                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Entity Type - " + entityType.Description, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        // An explicit timeframe parameter wins; otherwise the template's default
                        // timeframe for this entity type is used. If that lookup throws, the user
                        // is redirected to the general error page with ReportIsMissing.
                        if (Request.Params["timeframe"] != null)
                        {
                            ivalue = (!Request.Params["timeframe"].Equals(string.Empty) ? Request.Params["timeframe"] : string.Empty);
                            if (ivalue != string.Empty)
                                this.timeframe = ivalue;
                        }
                        else
                        {
                            try
                            {
                                this.timeframe = CLPage.GetTemplateTimeframe(new Guid(this.templateId), entityType);
                            }
                            catch (Exception)
                            {
                                Response.Redirect("/CardioLog/generalError.aspx?error=ReportIsMissing");
                            }
                        }

                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Timeframe - " + this.timeframe, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        // timeInterval falls back to timeframe when it is absent or empty; for
                        // example timeframe "7" with no interval gives timeInterval "7".
                        if (Request.Params["timeInterval"] != null)
                        {
                            ivalue = (!Request.Params["timeInterval"].Equals(string.Empty) ? Request.Params["timeInterval"] : string.Empty);
                            if (ivalue != string.Empty)
                                this.timeInterval = ivalue;
                            else
                                this.timeInterval = this.timeframe;
                        }
                        else
                        {
                            this.timeInterval = this.timeframe;
                        }

                        if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                            Util.WriteLog("Time Interval - " + this.timeInterval, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                        // Explicit start and end dates are honoured only for the custom timeframe
                        // "0"; for any other timeframe they stay empty, which sends
                        // getContextBasedReport down its drill-down branch.
                        if (this.timeframe == "0" && Request.Params["startDate"] != null && Request.Params["endDate"] != null)
                        {
                            this.startDate = Request.Params["startDate"];
                            this.endDate = Request.Params["endDate"];

                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                Util.WriteLog("Start Date - " + this.startDate, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                                Util.WriteLog("End Date - " + this.endDate, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                        }
                    }

                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Getting Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                    // Both modes meet here with the fields filled; the call returns the id of a
                    // reused or newly created report, or an empty string, in which case nothing is
                    // displayed.
                    string reportId = getContextBasedReport(this.templateId, this.entityId, this.userName, this.timeframe, this.startDate, this.endDate,
                                                            this.timeInterval, this.ADUserId, this.ADUserName, this.ADGroupId, this.ADGroupName);

                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Displaying Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                    // A reportDate parameter is forwarded to the rendering page; without it
                    // displayReport is called with an empty date and omits that query parameter.
                    if (Request.Params["reportDate"] != null && reportId != String.Empty)
                        displayReport(reportId, Request.Params["reportDate"]);
                    else if (reportId != String.Empty)
                        displayReport(reportId, String.Empty);

                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Report displayed successfully.", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("End CLReport\\ContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                }
            }
            catch (Exception err)
            {
                Util.WriteLog("Could not get context based report. Server response: " + err.Message + ", Stack Trace: " + err.StackTrace, Log.LogLevelTypes.Error, Log.LogStatusTypes.Error, null);
                // The message is HTML-encoded before being written, so exception text containing
                // markup is shown as text in the response rather than interpreted.
                Response.Write(HttpUtility.HtmlEncode("Could not get context based report. Server response: " + err.Message + ", Stack Trace: " + err.StackTrace));
            }
        }

        /// <summary>
        /// Renders a report by requesting clreport/index.aspx on the CardioLog root configured in
        /// appSettings and writing the returned HTML unchanged into this page's response. The call
        /// is synchronous, so the page waits for the full rendering before anything is written.
        /// </summary>
        private void displayReport(string reportId, string reportDate)
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                Util.WriteLog("Start displayReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

            string serverRoot = ConfigurationSettings.AppSettings["CardioLogRoot"] + "clreport/index.aspx";
            // For reportId "abc" and reportDate "01/02/2020" the request becomes
            // index.aspx?entityId=abc&contextBased=1&availableWidth=800&reportDate=01%2f02%2f2020;
            // the date is URL-encoded because it may contain slashes or spaces.
            string qsParams = "?entityId=" + reportId + "&contextBased=1&availableWidth=800";
            if (reportDate != string.Empty)
                qsParams = qsParams + "&reportDate=" + HttpUtility.UrlEncode(reportDate);

            HttpWebRequest WReqSpC = (HttpWebRequest)WebRequest.Create(serverRoot + qsParams);
            // The outgoing request authenticates with the credentials of the account the web
            // process runs under, not with those of the browser's user.
            WReqSpC.Credentials = CredentialCache.DefaultCredentials;
            WReqSpC.Method = "GET";
            WReqSpC.UserAgent = "Java1.2.2";

            // The timeout is read from the CardioLogScheduler handler's webRequestTimeout
            // parameter; when that is missing, 14400000 ms (four hours) is used. A non-numeric
            // setting makes Convert.ToInt32 throw.
            int hnd = Handlers.GetHandlerIDByName("CardioLogScheduler");
            string webRequestTimeout = HandlersParams.Get(hnd, "webRequestTimeout");
            WReqSpC.Timeout = Convert.ToInt32(webRequestTimeout == null ? "14400000" : webRequestTimeout);

            HttpWebResponse WSpCResp = (HttpWebResponse)WReqSpC.GetResponse();

            StreamReader SpCRespStrm = new StreamReader(WSpCResp.GetResponseStream());
            string html = SpCRespStrm.ReadToEnd();
            // The response is closed only after its body has been read to the end, since the
            // stream belongs to the response.
            WSpCResp.Close();

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                Util.WriteLog("End displayReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

            Response.Write(html);
        }

        /// <summary>
        /// Chooses among three cases from entityId and the date fields. Empty entity with full
        /// dates copies an existing report; a real entity with full dates copies the template with
        /// a custom range; anything else is a drill-down, which reuses a stored report when Find
        /// matches and otherwise creates one from the template. Returns the context-based report id
        /// as a string.
        /// </summary>
        private string getContextBasedReport(string templateId, string entityId, string userName, string timeframe,
                                             string startDate, string endDate, string timeInterval,
                                             string ADUserId, string ADUserName, string ADGroupId, string ADGroupName)
        {
            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                Util.WriteLog("Start getContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

            string cntxRptId = string.Empty;
            
            // This test relies on Page_Load having set entityId to the Guid.Empty string form; a
            // differently formatted empty GUID would not match and would fall into the later
            // branches.
            if (entityId == System.Guid.Empty.ToString() && startDate != String.Empty &&
                endDate != String.Empty && timeInterval != String.Empty)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Handle 'Set Date Range'", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                VTManager basedOnReportVTManager = Util.VTManager("CARDIOLOG_REPORTS");
                // The based-on report must exist in CARDIOLOG_REPORTS; when it does not, the error
                // is logged and the user is redirected to the general error page.
                SharePointItem basedOnReport = basedOnReportVTManager[new Guid(templateId)];
                if (basedOnReport == null)
                {
                    Util.WriteLog("Based on report is missing.", Log.LogLevelTypes.Error, Log.LogStatusTypes.Error, null);
                    Response.Redirect("/CardioLog/generalError.aspx?error=ReportIsMissing");
                }
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Creating Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                cntxRptId = createContextBasedReportBasedOnReport(templateId, timeframe, startDate, endDate, timeInterval);
            }
            else if (entityId != System.Guid.Empty.ToString() && startDate != String.Empty && endDate != String.Empty &&
                timeInterval != String.Empty)
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Handle 'Set Date Range'", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Creating Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                cntxRptId = createContextBasedReport(templateId, entityId, userName, timeframe, startDate, endDate, timeInterval,
                                                     ADUserId, ADUserName, ADGroupId, ADGroupName);
            }
            else
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Handle 'Drill Down'", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                // Find is keyed on a single entity, so for a multi-entity value such as "A,B" only
                // the first id "A" is used; this matches the first id that
                // createContextBasedReport stores as the destination entity.
                string targetEntityId = entityId;
                if (entityId.Contains(","))
                {
                    targetEntityId = entityId.Substring(0, entityId.IndexOf(","));
                }
                // The stored report must match template, entity, timeframe, interval, user name
                // and prefs; a change in any one of them, for example a different timeInterval,
                // gives no match and a new report is created.
                ContextBasedReports contextBasedReportItem = ContextBasedReports.Find(new Guid(templateId), new Guid(targetEntityId), timeframe, timeInterval, userName, this.reportPrefs);
                if (contextBasedReportItem != null)
                {
                    cntxRptId = contextBasedReportItem.ReportId.ToString();
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Generating Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                    // The stored report is regenerated before display whenever
                    // DueContextBasedReportItem says so; timeframe must parse as a 64-bit integer
                    // here, or Convert throws.
                    if (DueContextBasedReportItem(contextBasedReportItem.ReportId, Convert.ToInt64(timeframe)))
                        generateContextBasedReport(contextBasedReportItem.ReportId);
                }
                else
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Creating Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                    cntxRptId = createContextBasedReport(templateId, entityId, userName, timeframe, startDate, endDate, timeInterval,
                                                         ADUserId, ADUserName, ADGroupId, ADGroupName);
                }
            }

            if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                Util.WriteLog("End getContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

            return cntxRptId;
        }

        /// <summary>
        /// Builds a new context-based report from a template for one or more source entities.
        /// Values stored in reportPrefs override the entity, category and AD filter arguments; the
        /// method then derives the entity type, a name and a description, builds prefs XML, copies
        /// the template into the CONTEXT_BASED tree, records the copy with ContextBasedReports.New
        /// and generates it. Any failure is rethrown as an ApplicationException carrying the
        /// original message and stack trace.
        /// </summary>
        private string createContextBasedReport(string templateId, string entityId, string userName, string timeframe, 
                                                string startDate, string endDate, string timeInterval,
                                                string ADUserId, string ADUserName, string ADGroupId, string ADGroupName)
        {
            try
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Start createContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                VTManager cntxVTManager = Util.VTManager("CONTEXT_BASED");

                // reportPrefs is tested by substring before its XML is read, so any occurrence of
                // the text "entityId" triggers the read. Stored ids look like "0:A,0:B"; removing
                // every "0:" gives "A,B", and GUID strings contain no colon, so only those
                // prefixes are removed.
                if (this.reportPrefs != string.Empty && this.reportPrefs.Contains("entityId"))    
                {
                    entityId = Util.GetTextNode(this.reportPrefs, "//entityId");                  
                    entityId = entityId.Replace("0:", "");
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Multiple Source Filter - " + entityId, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                }

                SharePointItem sourceItem = null;
                // A single entity must resolve to a SharePoint item, both to supply its name and
                // because the single-entity path below reads sourceItem.Name; a multi-entity value
                // skips the lookup.
                if (!entityId.Contains(","))
                {
                    sourceItem = Util.SPManager.Object(new System.Guid(entityId));
                    if (sourceItem == null)
                    {
                        throw new System.Exception("Could not find based on item");
                    }
                }

                // Category values from prefs overwrite the instance fields, not locals, so the
                // description, prefs XML and template copy below all use the stored category.
                if (this.reportPrefs != string.Empty && this.reportPrefs.Contains("categories"))
                {
                    this.categoryId = Util.GetAttributeValue(this.reportPrefs, "//category/@id");
                    this.categoryValueId = Util.GetAttributeValue(this.reportPrefs, "//category/@value");
                    this.categoryValue = Util.GetTextNode(this.reportPrefs, "//category");
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Category Filter - " + this.categoryValue, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                }

                if (this.reportPrefs != string.Empty && this.reportPrefs.Contains("aduser"))
                {
                    ADUserId = Util.GetTextNode(this.reportPrefs, "//aduser");
                    ADUserName = Util.GetTextNode(this.reportPrefs, "//adusername");
                    ADGroupId = Util.GetTextNode(this.reportPrefs, "//adgroup");
                    ADGroupName = Util.GetTextNode(this.reportPrefs, "//adgroupname");
                }

                // Same priority as in Page_Load, but on the possibly overridden values: category,
                // then user, then the single source item's type.
                EntityType entityType = null;
                if (this.categoryId != string.Empty)
                    entityType = EntityType.Category;
                else if (userName != string.Empty)
                    entityType = EntityType.User;
                else if (sourceItem != null)
                    entityType = sourceItem.Type;

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Entity Type - " + entityType.Description, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                // The template is loaded under the DEFAULT scope with an empty page id, and its
                // prefs supply the title that begins the report name.
                CLPage templateCLPage = new CLPage(System.Guid.Empty, "DEFAULT", entityType, new Guid(templateId));
                string contextBasedReportName = getTemplateName(templateCLPage.Prefs);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Template Name - " + contextBasedReportName, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                string contextBasedRptDescription = "";
                // Date formatting failures are swallowed, leaving the description without the date
                // range instead of failing the whole creation.
                if (startDate != string.Empty && endDate != string.Empty)
                {
                    try
                    {
                        contextBasedRptDescription = contextBasedRptDescription + Localization.GetDate(DateUtil.ConvertToGreatBritainDate(startDate), DateUtil.CardioLogDateFormat.CARDIOLOG_START_END) + " - " +
                            Localization.GetDate(DateUtil.ConvertToGreatBritainDate(endDate), DateUtil.CardioLogDateFormat.CARDIOLOG_START_END);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The directory's user name is preferred when the lookup returns one; otherwise
                // the raw userName argument is shown, so the description always gets a " For ..."
                // part when a user was given.
                if (userName != string.Empty)
                {
                    Users tmpUser = Users.GetUser(userName);
                    if (tmpUser != null && tmpUser.UserName != "")
                        contextBasedRptDescription = contextBasedRptDescription + " For " + tmpUser.UserName;
                    else
                        contextBasedRptDescription = contextBasedRptDescription + " For " + userName;
                }

                if (categoryId != string.Empty && categoryValue != string.Empty)
                {
                    contextBasedRptDescription = contextBasedRptDescription + " For " + categoryValue;
                }

                // Either a non-empty AD user id or a non-empty AD user name adds " Users: "
                // followed by ADUserName; the group part is added only when a group name is
                // present.
                if (ADUserId == string.Empty && ADUserName != string.Empty)
                {
                    contextBasedRptDescription = contextBasedRptDescription + " Users: " + ADUserName;
                }
                else if (ADUserId != string.Empty)
                {
                    contextBasedRptDescription = contextBasedRptDescription + " Users: " + ADUserName;
                }

                if (ADGroupName != string.Empty)
                {
                    contextBasedRptDescription = contextBasedRptDescription + " Groups: " + ADGroupName;
                }

                // The copy is placed under the root of the CONTEXT_BASED tree with order -1, the
                // same placement used by createContextBasedReportBasedOnReport.
                int order = -1;
                SharePointItem destinationParent = cntxVTManager.Root;
                SharePointItem contextBasedReport = null;

                Users user = null;
                string userId = string.Empty;

                if (userName != string.Empty)
                {
                    user = Users.GetUser(userName);
                    if (user != null)
                        userId = user.UserId.ToString();
                }

                // Builds the prefs XML stored with the report; for timeframe "7" and interval "1"
                // with no filters it begins
                // "<prefs><timeframe>7</timeframe><timeInterval>1</timeInterval>" and then carries
                // empty aduser, adusername, adgroup and adgroupname elements. Ampersands in the
                // category text are escaped so the XML stays parseable.
                string srcPrefs = "<prefs>" + "<timeframe>" + timeframe + "</timeframe>" + "<timeInterval>" + timeInterval + "</timeInterval>";
                if (categoryId != string.Empty && categoryValue != string.Empty)
                {
                    srcPrefs = srcPrefs + "<categories>" + "<category " + "id=\"" + categoryId + "\" " + "value=\"" + categoryValueId + "\">" + categoryValue.Replace("&", "&amp;") + "</category>" + "</categories>";
                }
                srcPrefs = srcPrefs + "<aduser>" + ADUserId + "</aduser>" + "<adusername>" + ADUserName + "</adusername>" +
                                      "<adgroup>" + ADGroupId + "</adgroup>" + "<adgroupname>" + ADGroupName + "</adgroupname>";

                string srcEntityId = string.Empty;
                string srcEntityName = string.Empty;
                string srcEntityTree = string.Empty;
                string dstEntityId = string.Empty;
                // A single entity is stored as its plain id with tree "0". For several, "A,B"
                // becomes srcEntityId "0:A,0:B", srcEntityName "NameA , NameB" and srcEntityTree
                // "0,0", with dstEntityId "A"; the trailing separators are trimmed after the loop,
                // and only this case writes entity elements into the prefs.
                if (!entityId.Contains(","))
                {
                    dstEntityId = entityId;
                    srcEntityId = entityId;
                    srcEntityName = sourceItem.Name;
                    srcEntityTree = "0";
                }
                else
                {
                    dstEntityId = entityId.Substring(0, entityId.IndexOf(","));
                    SharePointItem tmpSharePointItem = null;
                    string[] multipleEntities = entityId.Split(new char[] { ',' });
                    foreach (string tmpEntityId in multipleEntities)
                    {
                        srcEntityId = srcEntityId + "0:" + tmpEntityId + ",";
                        tmpSharePointItem = Util.SPManager.Object(new System.Guid(tmpEntityId));
                        srcEntityName = srcEntityName + tmpSharePointItem.Name + " , ";
                        srcEntityTree = srcEntityTree + "0,";
                    }
                    srcEntityId = srcEntityId.Substring(0, srcEntityId.Length - 1);
                    srcEntityName = srcEntityName.Substring(0, srcEntityName.Length - 3);
                    srcEntityTree = srcEntityTree.Substring(0, srcEntityTree.Length - 1);
                    srcPrefs = srcPrefs + "<entityId>" + srcEntityId + "</entityId>" + "<entityName>" + srcEntityName + "</entityName>" + "<entityTree>" + srcEntityTree + "</entityTree>";
                }
                srcPrefs = srcPrefs + "</prefs>";

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("New Report Prefs - " + srcPrefs, Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                // The report name is the template title followed by the single item's name or, for
                // several entities, the joined names built above.
                if (sourceItem != null)
                {
                    contextBasedReportName = contextBasedReportName + " - " + sourceItem.Name;
                }
                else
                {
                    contextBasedReportName = contextBasedReportName + " - " + srcEntityName;
                }

                // Both copies use the same call; a full date range forces timeframe "0" to mark a
                // custom range, otherwise the requested timeframe is passed through.
                if (startDate != String.Empty && endDate != String.Empty && timeInterval != String.Empty)
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Creating Report (Custom Date Range)...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                    contextBasedReport = cntxVTManager.CopyTemplateSetCustomDateRange("DEFAULT", "CONTEXT_BASED", new Guid(templateId), contextBasedRptDescription, contextBasedReportName, order,
                                                                                      srcEntityId, srcEntityName, srcEntityTree, entityType, userName, userId,
                                                                                      ADUserId, ADUserName, ADGroupId, ADGroupName, this.categoryId, this.categoryValueId,
                                                                                      this.categoryValue, "0", startDate, endDate, timeInterval,
                                                                                      destinationParent, cntxVTManager);
                }
                else
                {
                    if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                        Util.WriteLog("Creating Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                    contextBasedReport = cntxVTManager.CopyTemplateSetCustomDateRange("DEFAULT", "CONTEXT_BASED", new Guid(templateId), contextBasedRptDescription, contextBasedReportName, order,
                                                                                      srcEntityId, srcEntityName, srcEntityTree, entityType, userName, userId,
                                                                                      ADUserId, ADUserName, ADGroupId, ADGroupName, this.categoryId, this.categoryValueId,
                                                                                      this.categoryValue, timeframe, startDate, endDate, timeInterval,
                                                                                      destinationParent, cntxVTManager);
                }

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Creating Context Based Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                // Recording the copy under its first entity, template, user and prefs is what lets
                // a later drill-down request find it through ContextBasedReports.Find instead of
                // creating another.
                ContextBasedReports.New(contextBasedReport.Id, new Guid(templateId), new Guid(dstEntityId), userName, contextBasedRptDescription, srcPrefs);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Generating Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                // Generation runs before the id is returned, so by the time Page_Load calls
                // displayReport the report data has been produced.
                generateContextBasedReport(contextBasedReport.Id);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Report generated successfully.", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("End createContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                return contextBasedReport.Id.ToString();
            }
            catch (Exception err)
            {
                throw new System.ApplicationException("Could not create context based report. Error: " + err.Message + ", Stack Trace: " + err.StackTrace);
            }
        }

        /// <summary>
        /// Copies an existing report from CARDIOLOG_REPORTS into the CONTEXT_BASED tree with a
        /// custom date range, keeping its name and column count. The description is the report's
        /// Url with $...$ segments removed, followed by the localized start and end dates. The copy
        /// is recorded with Guid.Empty as entity and an empty user, which later date-range requests
        /// use to return to this method, and is then generated.
        /// </summary>
        private string createContextBasedReportBasedOnReport(string reportId, string timeframe, string startDate, string endDate, string timeInterval)
        {
            try
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Start createContextBasedReportBasedOnReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                VTManager basedOnReportVTManager = Util.VTManager("CARDIOLOG_REPORTS");

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Getting based on report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                SharePointItem basedOnReport = basedOnReportVTManager[new System.Guid(reportId)];

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Getting based on report details...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                string contextBasedRptDescription = "";
                if (basedOnReport.Url != "")
                {
                    contextBasedRptDescription = FormatDescription(basedOnReport.Url) + " ";
                }
                // For example a Url of "Sales $tag$" becomes "Sales  " plus the two formatted
                // dates joined by " - ". Unlike createContextBasedReport, a date that cannot be
                // converted throws here and aborts the copy.
                contextBasedRptDescription = contextBasedRptDescription + Localization.GetDate(DateUtil.ConvertToGreatBritainDate(startDate), DateUtil.CardioLogDateFormat.CARDIOLOG_START_END) + " - " +
                    Localization.GetDate(DateUtil.ConvertToGreatBritainDate(endDate), DateUtil.CardioLogDateFormat.CARDIOLOG_START_END);
                string contextBasedReportName = basedOnReport.Name;
                CardioLog.API.CLReport basedOnCLReport = new CardioLog.API.CLReport(new Guid(reportId), "CARDIOLOG_REPORTS");
                CLPage basedOnCLPage = new CLPage(new Guid(reportId), "CARDIOLOG_REPORTS", EntityType.Report);
                // The column layout of the source page is carried over so the copy is rendered
                // with the same number of columns.
                int cols = basedOnCLPage.NumberOfColumns;

                int order = -1;
                VTManager cntxVTManager = Util.VTManager("CONTEXT_BASED");
                SharePointItem destinationParent = cntxVTManager.Root;
                SharePointItem contextBasedReport = null;

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Copy Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                contextBasedReport = basedOnReportVTManager.CopyReportSetCustomDateRange(reportId, contextBasedReportName, contextBasedRptDescription, cols, order, startDate, endDate, timeInterval, destinationParent, cntxVTManager);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Create Context Based Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                // Only timeframe and interval are stored; with no entity, category or AD elements
                // the stored prefs are shorter than those written by createContextBasedReport.
                string srcPrefs = "<prefs><timeframe>" + timeframe + "</timeframe><timeInterval>" + timeInterval + "</timeInterval></prefs>";
                ContextBasedReports.New(contextBasedReport.Id, new Guid(reportId), Guid.Empty, "", "", srcPrefs);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Generating Report...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                generateContextBasedReport(contextBasedReport.Id);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Report generated successfully.", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("End createContextBasedReportBasedOnReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                return contextBasedReport.Id.ToString();
            }
            catch (Exception err)
            {
                throw new System.ApplicationException("Could not create context based report. Error: " + err.Message + ", Stack Trace: " + err.StackTrace);
            }
        }

        /// <summary>
        /// Asks GenerateReports.aspx on the configured CardioLog root to produce the data for one
        /// report, with auto=1 and contextBased=1. The response body is read and discarded; reading
        /// it makes the call wait until the server has finished. Failures are rethrown as an
        /// ApplicationException with the report-generation message.
        /// </summary>
        private void generateContextBasedReport(System.Guid reportId)
        {
            try
            {
                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Start generateContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Generating Report ID - " + reportId.ToString(), Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                string serverRoot = ConfigurationSettings.AppSettings["CardioLogRoot"] + "data/GenerateReports.aspx";

                HttpWebRequest WReqSpC = (HttpWebRequest)WebRequest.Create(serverRoot + "?reportId=" + reportId.ToString() +
                    "&auto=1&contextBased=1");
                WReqSpC.Method = "GET";
                WReqSpC.UserAgent = "Java1.2.2";
                WReqSpC.Credentials = CredentialCache.DefaultCredentials;

                int hndId = Handlers.GetHandlerIDByName("CardioLogScheduler");
                string webRequestTimeout = HandlersParams.Get(hndId, "webRequestTimeout");
                // Uses the same webRequestTimeout setting and the same four-hour default (14400000
                // ms) as displayReport.
                WReqSpC.Timeout = Convert.ToInt32(webRequestTimeout == null ? "14400000" : webRequestTimeout);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Calling " + serverRoot + "?reportId=" + reportId.ToString() +
                    "&auto=1&contextBased=1...", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
                HttpWebResponse WSpCResp = (HttpWebResponse)WReqSpC.GetResponse();

                StreamReader SpCRespStrm = new StreamReader(WSpCResp.GetResponseStream());
                SpCRespStrm.ReadToEnd();
                WSpCResp.Close();

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("Report generated successfully", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);

                if (Log.LogTypes.Contains(Log.LogLevelTypes.Info))
                    Util.WriteLog("End generateContextBasedReport", Log.LogLevelTypes.Info, Log.LogStatusTypes.Info, null);
            }
            catch (Exception err)
            {
                throw new System.ApplicationException("Could not generate context based report. Error: " + err.Message + ", Stack Trace: " + err.StackTrace);
            }
        }

        #region "Context Based Reports public methods"

        /// <summary>
        /// Decides whether a reused report must be regenerated before display; it returns true for
        /// every input, so each drill-down that finds a stored report regenerates it.
        /// </summary>
        private bool DueContextBasedReportItem(System.Guid reportId, long timeframe)
        {
            return true;
        }

        /// <summary>
        /// Extracts the text of the first title element from template prefs and localizes it;
        /// "&lt;prefs&gt;&lt;title&gt;Top Pages&lt;/title&gt;&lt;/prefs&gt;" gives "Top Pages". The
        /// pattern is anchored to the whole string and "." does not match line breaks, so prefs
        /// spanning several lines, or without a title, are returned unchanged to
        /// Localization.getText.
        /// </summary>
        private string getTemplateName(string prefs)
        {
            string title = Regex.Replace(prefs, @"^.*<title>([^<]*)<\/title>.*$", "$1", RegexOptions.IgnoreCase);
            return Localization.getText(title);
        }

        /// <summary>
        /// Removes each $...$ segment whose content has no slash or dollar sign; "Home $x$ Page"
        /// becomes "Home  Page", while "$a/b$" is left as it is.
        /// </summary>
        private string FormatDescription(string desc)
        {
            desc = Regex.Replace(desc, @"\$([^/$]*)\$", "");
            return desc;
        }
        #endregion

        #region Web Form Designer generated code
        /// <summary>
        /// Runs InitializeComponent before base.OnInit so any designer setup is in place before the
        /// page's Init handlers run.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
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
