/*
 * Builds a report page for a stored report. Filter values come from query parameters in web part
 * mode, or else from posted or session preferences. The report is copied with those filters into a
 * context-based report tree, the copy's generated data is fetched over HTTP, and each active
 * layout control is rendered as a chart or a table. Page_Load drives this in a fixed order: flags
 * from the stored control prefs, filter values, trial overrides, filter display strings, report
 * creation, drawing, then panel visibility. DrawReport's helpers append rows to the shared
 * controlTable and script lines to the shared js buffer, which Page_Load registers as one script
 * block at the end. Failures surface as ApplicationException and go to showError, which hides the
 * report and writes an event log entry.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using System.IO;
using System.Net;
using System.Configuration;
using System.Web.Security;
using CardioLog.API;
using System.Diagnostics;

/// <summary>
/// Implements IRequiresSessionState because the prefs returned for the last generated report are
/// kept in Session["pp"], and readPreferences reads them back when nothing is posted in
/// currentPreferences.
/// </summary>
public class ReportCenter_index : System.Web.UI.Page, IRequiresSessionState
{
    /// <summary>
    /// Prefs XML of the first active control in layout column 0, loaded in Page_Load.
    /// IsByTypeReport may then replace it with the prefs of the control that carries the Type
    /// parameter. So the URL and AD flags are read before that replacement, and initTypeSelect
    /// reads after it. It has no document element when the layout yields no prefs.
    /// </summary>
    private XmlDocument OriginalReportPrefs = new XmlDocument();

    /// <summary>
    /// Preference XML posted back by the client; when its text is non-empty, readPreferences takes
    /// it ahead of the session copy.
    /// </summary>
    protected System.Web.UI.HtmlControls.HtmlTextArea currentPreferences;
    protected System.Web.UI.WebControls.Label LblErrorText;
    protected System.Web.UI.HtmlControls.HtmlTableCell messageText;
    protected System.Web.UI.WebControls.PlaceHolder phError;
    protected System.Web.UI.WebControls.Label sourceFilterChartHelpLabel;
    protected System.Web.UI.WebControls.Label lbl1;
    protected System.Web.UI.WebControls.PlaceHolder sourceTypeFilterChartHelpLabel;
    protected System.Web.UI.WebControls.Label ADFilterChartHelpLabel;
    protected System.Web.UI.WebControls.Label sourceFilterTableHelpLabel;
    protected System.Web.UI.WebControls.Label lbl2;
    protected System.Web.UI.WebControls.PlaceHolder sourceTypeFilterTableHelpLabel;
    protected System.Web.UI.WebControls.Label ADFilterTableHelpLabel;
    protected System.Web.UI.WebControls.Label sourceFilterLabel;
    protected System.Web.UI.WebControls.Label sourceTypeFilterLabel;
    protected System.Web.UI.WebControls.Image typeBlankImg;
    protected System.Web.UI.WebControls.Label ADFilterLabel;
    protected System.Web.UI.HtmlControls.HtmlSelect timeFrame;
    protected System.Web.UI.HtmlControls.HtmlSelect sourceSelect;
    protected System.Web.UI.WebControls.PlaceHolder phSourceFilter;
    protected System.Web.UI.HtmlControls.HtmlSelect typeSelect;
    protected System.Web.UI.WebControls.PlaceHolder phTypeFilter;
    protected System.Web.UI.HtmlControls.HtmlInputText sourceUrlInput;
    protected System.Web.UI.WebControls.PlaceHolder phUrlFilter;
    protected System.Web.UI.HtmlControls.HtmlSelect groupSelect;
    protected System.Web.UI.WebControls.PlaceHolder phADFilter;
    protected System.Web.UI.WebControls.PlaceHolder phReport;
    protected System.Web.UI.HtmlControls.HtmlTableRow ReportTR;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;

    protected System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)Context.Profile; }
    }

    protected HttpApplication ApplicationInstance
    {
        get { return Context.ApplicationInstance; }
    }

    /// <summary>
    /// Resolved in Page_Load: the username parameter is used only when nobody is logged on or when
    /// it matches the logged-on user ignoring case; otherwise the logged-on name is used.
    /// </summary>
    public string UserName;
    public string EncodedUserName;
    public string ConnectedUserName;
    /// <summary>
    /// Starts as the requested report id (or the root id), then createReport overwrites it with the
    /// id of the context-based copy; BasedOnReportId keeps the requested one.
    /// </summary>
    public string ReportId;
    public string BasedOnReportId;
    public string ReportName;
    /// <summary>
    /// Layout of the requested report, used for its prefs and flags; drawing uses a separate CLPage
    /// built on the copy's id.
    /// </summary>
    private CLPage Report;
    /// <summary>
    /// Raw XML text returned by the report generator for the copy; Page_Load parses it for the
    /// prefs section, and DrawReport reads it for per-control call data.
    /// </summary>
    private string ReportData;
    /// <summary>
    /// Preference XML text. readPreferences fills it first; after generation it is replaced by the
    /// prefs section of the response, which is also stored in session for the next request.
    /// </summary>
    private string ReportPrefs;
    /// <summary>
    /// Collects one client-side "new Control(...)" call per chart or table drawn without error;
    /// Page_Load emits the whole buffer as one script block after DrawReport.
    /// </summary>
    StringBuilder js = new StringBuilder();
    private VTManager vtReportsTree;
    /// <summary>
    /// Created in DrawReport; createChartControl and createTableControl append rows to it, so they
    /// only work when called from DrawReport's loop.
    /// </summary>
    private HtmlTable controlTable;
    /// <summary>
    /// The time frame fields below are passed to the report copy; when missing, they default to
    /// timeframe "0", start "30d", end "today" and title "Last 30 days", both in web part mode and
    /// in readPreferences.
    /// </summary>
    public string TimeFramePref;
    public string TimeFrameStart;
    public string TimeFrameEnd;
    public string TimeFrameTitle;
    public string TimeInterval;
    public string SourceName;
    public string SourceId;
    public string SourceTree;
    public string SourceUrl;
    /// <summary>
    /// HTML for the source filter display, built from SourceName or SourceUrl; the text parts go
    /// through encodeHtml, and the markup around them is fixed.
    /// </summary>
    public string SourcesFilter = "";
    public string SourceType;
    /// <summary>
    /// Text of the option chosen in typeSelect, set by initTypeSelect; stays empty for reports
    /// without a Type parameter.
    /// </summary>
    public string SourcesTypeFilter = "";
    public string ADUserName;
    public string ADUserId;
    public string ADGroupName;
    public string ADGroupId;
    /// <summary>
    /// HTML for the users and groups display: the user names first, else the group names, else
    /// "All"; set only when the AD filter is shown.
    /// </summary>
    public string UsersAndGroupsFilter = "";
    public string RootId = "";
    public int IsWebPartPage; // is the report designed to create web part
    private string WebPartControlId = string.Empty; // the id of the control that should be shown if it is a web part mode
    /// <summary>
    /// Taken from the report tree item. When true, Page_Load forces a 7-day time frame after the
    /// filters are read and disables the time frame select.
    /// </summary>
    public bool IsTrialReport = false;
    /// <summary>
    /// Set when the stored prefs mark entityid as "static"; the page then shows the URL input
    /// instead of the source select and builds SourcesFilter from SourceUrl.
    /// </summary>
    public bool ShowUrlFilter = false;
    public bool ShowTypeFilter = false;
    /// <summary>
    /// Set when the stored prefs mark adgroup as "static"; the AD filter panel and its labels are
    /// then hidden and UsersAndGroupsFilter stays empty.
    /// </summary>
    public bool HideADFilter = false;

    protected void Page_Load(object sender, System.EventArgs e)
    {
        try
        {
            // Runs before any parameter is read, so a page with an invalid license is redirected
            // before building a report.
            if ( !CardioLog.API.ProductLicense.ProductFeatures.IsValidProductLicense )
            {
                Response.Redirect("/CardioLogLite/LicenseExpired.aspx");
            }
            // Only the value 1 turns on web part mode here, but createControlTitle tests for 0. So
            // wpmode=2 hides the export links while still drawing the page as normal. A
            // non-numeric value throws, and the exception ends in showError.
            IsWebPartPage = Request.Params["wpmode"] != null ? Convert.ToInt32(Request.Params["wpmode"]) : 0;
            WebPartControlId = Request.Params["wpid"] != null && !Request.Params["wpid"].Equals(string.Empty) ? Request.Params["wpid"] : string.Empty;
            // LOGON_USER is empty for anonymous requests, which lets any username parameter pass
            // the check on the next line.
            ConnectedUserName = Request.ServerVariables["LOGON_USER"].ToString();
            UserName = Request.Params["username"] != null && !Request.Params["username"].Equals(string.Empty) && (ConnectedUserName == string.Empty || string.Compare(Request.Params["username"], ConnectedUserName, true) == 0) ? Request.Params["username"] : ConnectedUserName;
            // Without an entityId parameter the root id is used as the report id, so the next
            // lines must find that id in the reports tree too.
            ReportId = Request.Params["entityId"] != null && !Request.Params["entityId"].Equals(string.Empty) ? Request.Params["entityId"] : getRootId();
            BasedOnReportId = ReportId;
            EncodedUserName = Util.ToJavaScript(UserName);
            RootId = getRootId();
            
            // new Guid throws FormatException for an entityId that is not a GUID; the exception is
            // caught below and shown through showError.
            Report = new CLPage(new Guid(ReportId), UserName, EntityType.Report);
            vtReportsTree = Util.VTManager("CARDIOLOG_REPORTS", true);
            SharePointItem spRef = vtReportsTree[new Guid(ReportId)];
            IsTrialReport = spRef.IsTrial;
            ReportName = spRef.Name;

            // Cleared so readPreferences sees only posted or session prefs, never a stale value.
            ReportPrefs = string.Empty;
            // Prefs of the first active control in column 0; an empty string leaves
            // OriginalReportPrefs without a document element, and both checks below then return
            // false.
            string orgPrefs = getReportPrefs(Report);
            if (orgPrefs != string.Empty)
            {
                OriginalReportPrefs.LoadXml(orgPrefs);
            }
            // These two checks must run before IsByTypeReport, which may reload
            // OriginalReportPrefs with another control's prefs.
            if (IsNoADFilterReport(OriginalReportPrefs))
            {
                HideADFilter = true;
            }
            if (IsByUrlReport(OriginalReportPrefs))
            {
                ShowUrlFilter = true;
            }
            if (IsByTypeReport(Report))
            {
                ShowTypeFilter = true;
            }
            

            // Web part mode takes every filter from short query keys, each falling back to the
            // same default readPreferences uses when the key is missing or empty.
            if (IsWebPartPage == 1)
            {
                TimeFramePref = Request.Params["t"] != null && !Request.Params["t"].Equals(string.Empty) ? Request.Params["t"] : "0";
                TimeInterval = Request.Params["ti"] != null && !Request.Params["ti"].Equals(string.Empty) ? Request.Params["ti"] : "864000000000";
                TimeFrameStart = Request.Params["ts"] != null && !Request.Params["ts"].Equals(string.Empty) ? Request.Params["ts"] : "30d";
                TimeFrameEnd = Request.Params["te"] != null && !Request.Params["te"].Equals(string.Empty) ? Request.Params["te"] : "today";
                TimeFrameTitle = Request.Params["tt"] != null && !Request.Params["tt"].Equals(string.Empty) ? Request.Params["tt"] : "Last 30 days";
                SourceName = Request.Params["en"] != null && !Request.Params["en"].Equals(string.Empty) ? Request.Params["en"] : "All";
                
                // "static" is only valid as a source id when the URL filter is shown; otherwise it
                // falls back to the whole root, "0:" plus the root id.
                SourceId = Request.Params["ei"] != null && !Request.Params["ei"].Equals(string.Empty) ? Request.Params["ei"] : "0:" + RootId;
                if (!ShowUrlFilter && SourceId.ToLower() == ("static"))
                {
                    SourceId = "0:" + RootId;
                }

                SourceTree = Request.Params["et"] != null && !Request.Params["et"].Equals(string.Empty) ? Request.Params["et"] : "0";
                SourceUrl = Request.Params["eu"] != null && !Request.Params["eu"].Equals(string.Empty) ? Request.Params["eu"] : "http://";
                SourceType = Request.Params["st"] != null && !Request.Params["st"].Equals(string.Empty) ? Request.Params["st"] : "-1";
                ADUserId = Request.Params["u"] != null && !Request.Params["u"].Equals(string.Empty) ? Request.Params["u"] : "";
                ADUserName =  Request.Params["un"] != null && !Request.Params["un"].Equals(string.Empty) ? Request.Params["un"] : "";
                ADGroupId = Request.Params["g"] != null && !Request.Params["g"].Equals(string.Empty) ? Request.Params["g"] : "";
                // A "static" group id is cleared when the AD filter is visible, so the report is
                // not built for a literal "static" group.
                if (!HideADFilter && ADGroupId.ToLower() == ("static"))
                {
                    ADGroupId = "";
                }
                ADGroupName = Request.Params["gn"] != null && !Request.Params["gn"].Equals(string.Empty) ? Request.Params["gn"] : "";
            }
            else
            {
                // Outside web part mode the filters come from posted prefs, session prefs or
                // defaults.
                readPreferences();
            }

            //------ trial version ------
            if (IsTrialReport)
            {
                // Applied after the filters are read, so a trial report always uses the fixed
                // 7-day time frame whatever was requested.
                ReportName += " (Trial)";
                TimeFramePref = "0";
                TimeInterval = "864000000000";
                TimeFrameStart = "7d";
                TimeFrameEnd = "today";
                TimeFrameTitle = "Last 7 days";
            }
            //------ sources filter ------
            int sIndex = -1;
            // Source names arrive comma separated. Example: "Site A,Site B" shows "Site A"
            // followed by a "..." link whose tooltip holds "Site A,Site B"; a single name is shown
            // whole.
            if (!ShowUrlFilter)
            {
                sIndex = SourceName.IndexOf(",");
                if (sIndex != -1)
                {
                    string[] splittedString = SourceName.Split(new char[] { ',' });
                    SourcesFilter = encodeHtml(splittedString[0]) + @"<a class='regLink' style='text-decoration:none' href='javascript:void 0;' title='" + encodeHtml(SourceName) + @"'>...</a>";
                }
                else
                {
                    SourcesFilter = encodeHtml(SourceName);
                }
            }
            else
            {
                if (SourceUrl.Length > 20)
                {
                    SourcesFilter = encodeHtml(SourceUrl.Substring(0, 20)) + @"<a class='regLink' style='text-decoration:none' href='javascript:void 0;' title='" + encodeHtml(SourceUrl) + @"'>...</a>";
                }
                else
                {
                    SourcesFilter = encodeHtml(SourceUrl);
                }
            }
            //------ users and groups filter ------
            if (!HideADFilter)
            {
                // User names take priority. If groups are also set, they appear only in the "..."
                // tooltip after the user names, never in the visible text.
                if (ADUserName != "")
                {
                    sIndex = ADUserName.IndexOf(",");
                    if (sIndex != -1)
                    {
                        string[] splittedString = ADUserName.Split(new char[] { ',' });
                        UsersAndGroupsFilter = encodeHtml(splittedString[0]) + @"<a class='regLink' style='text-decoration:none' href='javascript:void 0;' title='" + encodeHtml(ADUserName + (ADGroupName != "" ? ", " + ADGroupName : "")) + @"'> ...</a>";
                    }
                    else
                    {
                        UsersAndGroupsFilter = encodeHtml(ADUserName);
                        if (ADGroupName != "")
                        {
                            UsersAndGroupsFilter += @"<a class='regLink' style='text-decoration:none' href='javascript:void 0;' title='" + encodeHtml(ADUserName + ", " + ADGroupName) + @"'> ...</a>";
                        }
                    }
                }

                // Reached with an empty display only when ADUserName is empty, because encodeHtml
                // of a non-empty name is non-empty; groups follow the same first-name-plus-link
                // rule, else "All".
                if (UsersAndGroupsFilter == "")
                {
                    if (ADGroupName != "")
                    {
                        sIndex = ADGroupName.IndexOf(",");
                        if (sIndex != -1)
                        {
                            string[] splittedString = ADGroupName.Split(new char[] { ',' });
                            UsersAndGroupsFilter = encodeHtml(splittedString[0]) + @"<a class='regLink' style='text-decoration:none' href='javascript:void 0;' title='" + encodeHtml(ADGroupName) + @"'> ...</a>";
                        }
                        else
                        {
                            UsersAndGroupsFilter = encodeHtml(ADGroupName);
                        }
                    }
                    else
                    {
                        UsersAndGroupsFilter = "All";
                    }
                }
            }
            //------ execute ------        

            SharePointItem newReport = createReport();
            // createReport, on the line above, has filled ReportData with the generator response;
            // it must be a single XML document containing a prefs element, or the exception
            // reaches showError.
            XmlDocument responseDoc = new XmlDocument();
            responseDoc.LoadXml(ReportData);
            ReportPrefs = responseDoc.DocumentElement.SelectSingleNode("//prefs").InnerXml;
            // Saved so a later request with no posted prefs rebuilds the report with the same
            // filters.
            Session["pp"] = ReportPrefs;

            // Encoded only after createReport has used the raw values, so the report copy is built
            // with the unencoded names.
            SourceName = encodeJSForClient(SourceName);
            ADUserId = encodeJSForClient(ADUserId);
            ADUserName = encodeJSForClient(ADUserName);
            ADGroupName = encodeJSForClient(ADGroupName);

            // Drawing reads the layout of the copy just created, not of the requested report.
            CLPage contextReport = new CLPage(newReport.Id, "CONTEXT_BASED", EntityType.Report);
            DrawReport(contextReport, responseDoc);

            timeFrame.Disabled = IsTrialReport;

              
         // Exactly one of the source select and the URL input is visible, and the three labels
         // follow it.
         if (ShowUrlFilter)
          {
            phSourceFilter.Visible = false;
            phUrlFilter.Visible = true;
            sourceFilterLabel.Text = "Url: ";
            sourceFilterChartHelpLabel.Text = "Url: ";
            sourceFilterTableHelpLabel.Text = "Url: ";
          }
          else
          {
            phSourceFilter.Visible = true;
            phUrlFilter.Visible = false;
            sourceFilterLabel.Text = "SharePoint Items: ";
            sourceFilterChartHelpLabel.Text = "SharePoint Items: ";
            sourceFilterTableHelpLabel.Text = "SharePoint Items: ";        
          }
          // typeSelect is only filled and shown for reports whose control prefs declare
          // customparam0 with title "Type".
          if (ShowTypeFilter)
            {
              phTypeFilter.Visible = true;
              initTypeSelect(OriginalReportPrefs);
              sourceTypeFilterLabel.Visible = true;
              typeBlankImg.Visible = true;
              sourceTypeFilterTableHelpLabel.Visible = true;
              sourceTypeFilterChartHelpLabel.Visible = true;
            }
            if (HideADFilter)
            {
                phADFilter.Visible = false;
                ADFilterLabel.Visible = false;
                ADFilterChartHelpLabel.Visible = false;
                ADFilterTableHelpLabel.Visible = false;
            }
            else
            {
                phADFilter.Visible = true;
                ADFilterLabel.Visible = true;
                ADFilterChartHelpLabel.Visible = true;
                ADFilterTableHelpLabel.Visible = true;
            }

            // In web part mode the report area is hidden, while DrawReport has still drawn the
            // requested control and queued its script.
            if (IsWebPartPage == 1)
            {
                phReport.Visible = false;
            }
            else
            {
                phReport.Visible = true;
            }
            // Registered last so it holds every Control call queued by createChartControl and
            // createTableControl during DrawReport.
            this.Page.RegisterClientScriptBlock("data", "<script>" + js.ToString() + "</script>");
        }
        catch (ApplicationException ex)
        {
            // ApplicationException carries the wrapped messages from DrawReport, createReport and
            // generateContextBasedReport; other exceptions get the same handling.
            showError(ex);
        }
        catch (Exception ex)
        {
            showError(ex);
        }
    }

    /// <summary>
    /// The filters from the prefs posted in currentPreferences (a filter change writes them there), else from the
    /// session's last ones, else the defaults.
    /// </summary>
    private void readPreferences()
    {
        // Posted prefs win over session prefs; with neither, ReportPrefs stays empty and the
        // defaults branch below runs.
        if (currentPreferences.InnerText != "")
        {
            ReportPrefs = currentPreferences.InnerText;
        }
        else if (Session["pp"] != null)
        {
            ReportPrefs = Session["pp"].ToString();
        }

        if (ReportPrefs != string.Empty)
        {
            // getPref matches tag names ignoring case, so "timeframe_START" also matches
            // "timeframe_start" in the XML.
            TimeFramePref = getPref(ReportPrefs, "timeframe", "0");
            TimeInterval = getPref(ReportPrefs, "timeinterval", "864000000000");
            TimeFrameStart = getPref(ReportPrefs, "timeframe_START", "30d");
            TimeFrameEnd = getPref(ReportPrefs, "timeframe_END", "today");
            TimeFrameTitle = getPref(ReportPrefs, "timeframe_TITLE", "Last 30 days");
            // Non-trial reports lift a stored 7-day start and title to 30 days; Page_Load's trial
            // block later forces 7 days for trial reports.
            if (!IsTrialReport)
            {
                if (TimeFrameStart == "7d")
                {
                    TimeFrameStart = "30d";
                }

                if (TimeFrameTitle == "Last 7 days")
                {
                    TimeFrameTitle = "Last 30 days";
                }
            }
            
            // The same "static" rule as in web part mode: valid only while the URL filter is
            // shown.
            SourceId = getPref(ReportPrefs, "entityid", "0:" + RootId);
            if (!ShowUrlFilter && SourceId.ToLower() == ("static"))
            {
                SourceId = "0:" + RootId;
            }
            SourceName = encodeJSForServer(getPref(ReportPrefs, "entityname", "All")); 
            SourceTree = getPref(ReportPrefs, "entitytree", "0");
            SourceUrl = getPref(ReportPrefs, "entityurl", "http://");
            // Read with getCustomPref, which parses ReportPrefs as XML, so malformed prefs throw
            // here, while getPref only falls back to its default.
            SourceType = getCustomPref(ReportPrefs, "customparam0", "-1");
            ADUserId = encodeJSForServer(getPref(ReportPrefs, "aduser", ""));
            ADUserName = encodeJSForServer(getPref(ReportPrefs, "adusername", "")); // the AD username is sent (optional)
            ADGroupId = getPref(ReportPrefs, "adgroup", "");
            if (!HideADFilter && ADGroupId.ToLower() == ("static"))
            {
                ADGroupId = "";
            }
            ADGroupName = encodeJSForServer(getPref(ReportPrefs, "adgroupname", ""));
        }
        else
        {
            // Used for a first visit with nothing posted and no session prefs; these match the
            // fallbacks in the web part branch.
            TimeFramePref = "0";
            TimeInterval = "864000000000";
            TimeFrameStart = "30d";
            TimeFrameEnd = "today";
            TimeFrameTitle = "Last 30 days";
            SourceName = "All";
            SourceId = "0:"+RootId;
            SourceTree = "0";
            SourceUrl = "http://";
            SourceType = "-1";
            ADUserId = "";
            ADUserName = ""; 
            ADGroupId = "";
            ADGroupName = "";
        }
    }

    /// <summary>
    /// Groups the layout rows by column, walks columns 0 to NumberOfColumns - 1 and, within each
    /// column, the rows in "order" order. Each active control is stacked vertically in one table,
    /// which goes into a single cell of ReportTR. Example: rows (column 0, order 1), (0, 2) and (1,
    /// 1) with two columns are drawn in that sequence. Rows whose column is outside that range are
    /// never drawn.
    /// </summary>
    private void DrawReport(CLPage report, XmlDocument ReportDataDoc)
    {
        try
        {
            bool drawControl = true;
            Hashtable layout = new Hashtable();
            // An empty filter selects every row; "[order]" sorts them ascending before grouping,
            // so each column's list keeps that order.
            DataRow[] rows = report.Layout.Select("", "[order]");
            int i; int column;
            for (i = 0; i < rows.Length; i++)
            {
                column = Convert.ToInt32(rows[i]["column"].ToString());
                if (!layout.ContainsKey(column))
                {
                    layout[column] = new ArrayList();
                }
                ((ArrayList)layout[column]).Add(rows[i]);
            }
            controlTable = new HtmlTable();
            controlTable.Border = 0;
            controlTable.Width = "100%";
            controlTable.Height = "100%";
            controlTable.CellPadding = 0;
            controlTable.CellSpacing = 0;
            HtmlTableCell cell = new HtmlTableCell();
            cell.Width = "100%";
            for (int fCol = 0; fCol < report.NumberOfColumns; fCol++)
            {
                int howManyCols = report.NumberOfColumns;
                if (layout.ContainsKey(fCol))
                {
                    for (int fRow = 0; fRow < ((ArrayList)layout[fCol]).Count; fRow++)
                    {
                        int status = Convert.ToInt32(((DataRow)((ArrayList)layout[fCol])[fRow])["status"].ToString());
                        // A status of 0 marks an inactive control, which is skipped with no title
                        // or separator.
                        if (status != 0) // active
                        {
                            int realControlId = Convert.ToInt32(((DataRow)((ArrayList)layout[fCol])[fRow])["controlId"].ToString());
                            // In web part mode with a wpid, only the control whose controlId
                            // equals wpid is drawn; without a wpid, drawControl stays true and
                            // every active control is drawn.
                            if (IsWebPartPage == 1 && WebPartControlId != string.Empty)
                            {
                                if (WebPartControlId != realControlId.ToString())
                                {
                                    drawControl = false;
                                }
                                else
                                {
                                    drawControl = true;
                                }
                            }
                            if (drawControl)
                            {
                                string viewerType = ((DataRow)((ArrayList)layout[fCol])[fRow])["viewerType"].ToString();
                                string controlType = ((DataRow)((ArrayList)layout[fCol])[fRow])["type"].ToString();
                                string controlDescription = ((DataRow)((ArrayList)layout[fCol])[fRow])["description"].ToString();
                                int controlInstanceId = Convert.ToInt32(((DataRow)((ArrayList)layout[fCol])[fRow])["controlInstanceId"].ToString());
                                string controlPrefsString = ((DataRow)((ArrayList)layout[fCol])[fRow])["prefs"].ToString();
                                // A ctitle in the control's prefs overrides the layout's title.
                                string title = getControlTitle(controlPrefsString, ((DataRow)((ArrayList)layout[fCol])[fRow])["title"].ToString());
                                HtmlTableRow controlTitleTR = createControlTitle(controlInstanceId.ToString(), title, controlType, controlDescription);
                                controlTable.Controls.Add(controlTitleTR);
                                XmlNode responseDoc = ReportDataDoc.DocumentElement;
                                // Matches the generator's call element by instance id; when none
                                // exists the node is null, and the create method's catch turns the
                                // resulting exception into an error row.
                                XmlNode controlDataNode = responseDoc.SelectSingleNode("//call[@controlId=\"" + controlInstanceId + "\"]");
                                switch (controlType)
                                {
                                    case "graph":
                                        createChartControl(realControlId, controlInstanceId, title, controlDataNode);
                                        break;
                                    case "report":
                                        createTableControl(realControlId, controlInstanceId, title, controlDataNode);
                                        break;
                                    // Unknown control types get only an empty row between their
                                    // title and the separator.
                                    default:
                                        HtmlTableRow controlTR = new HtmlTableRow();
                                        controlTable.Controls.Add(controlTR);
                                        break;
                                }
                                controlTable.Controls.Add(createSeperator());
                            }
                        }
                    }
                }
            }


            cell.Controls.Add(controlTable);
            ReportTR.Cells.Add(cell);
        }
        catch (Exception ex)
        {
            // Wraps any failure so Page_Load shows it with this prefix.
            throw new ApplicationException("Failed to draw the report. Server Response: "+ex.Message);
        }
    }

    /// <summary>
    /// Builds the three-cell title row: left corner, a middle cell with the title, the export links
    /// (outside web part mode) and a help icon, and a right corner. For types other than "graph"
    /// and "report", the middle cell stays empty.
    /// </summary>
    private HtmlTableRow createControlTitle(string id, string title, string type, string desc)
    {
        HtmlTableRow controlTitle = new HtmlTableRow();

        HtmlTableCell boxTopLeft = new HtmlTableCell();
        boxTopLeft.Attributes.Add("class", "mainBoxTopLeft");
        boxTopLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        controlTitle.Controls.Add(boxTopLeft);
        boxTopLeft.Dispose();

        boxTopLeft = new HtmlTableCell();
        boxTopLeft.Attributes.Add("class", "mainBoxTop");
        // Both links pass the control instance id to client functions; they are left out of the
        // markup when IsWebPartPage is not 0.
        string exportToExcelLink = "<a href='javascript:void 0;' onclick='exportToExcel(" + id + ");'><img src='../images/Lite/exportExcelIcon.gif' alt='Export to Excel' border='0' /></a>" +
                                  "<a href='javascript:void 0;' onclick='exportToWebPart(" + id + ");'><img src='../images/Lite/exportWebpartIcon.gif' alt='Create Web Part' border='0' /></a>";
        // The description goes inside a single-quoted JavaScript argument within a double-quoted
        // onmouseover attribute, hence the encoding before it is spliced in.
        desc = encodeJS(desc);
        // The last showHelp argument is "0" on the normal page and "1" in web part mode; graph and
        // report use different help element ids.
        if (type == "graph")
        {
            boxTopLeft.InnerHtml = "<table cellpadding='0' cellspacing='0' border='0' width='100%'><tr><td class='mainBoxTitle'>" + title + "</td><td align='right'>" + ((IsWebPartPage == 0) ? exportToExcelLink : "") + "<a href='javascript:void 0;' onmouseout=\"clearHelp()\" onmouseover=\"showHelp('graphHelp', 'graphDesc', '" + desc + "' , 'chartAbout', '" + (IsWebPartPage == 0 ? "0" : "1") + "');\"><img src='../images/Lite/helpIcon.gif' id='graphHelpIcon' alt='' border='0' /></a></td></tr></table>";
        }
        else if (type == "report")
        {
            boxTopLeft.InnerHtml = "<table cellpadding='0' cellspacing='0' border='0' width='100%'><tr><td class='mainBoxTitle'>" + title + "</td><td align='right'>" + ((IsWebPartPage == 0) ? exportToExcelLink : "") + "<a href='javascript:void 0;' onmouseout=\"clearHelp()\" onmouseover=\"showHelp('tableHelp', 'tableDesc', '" + desc + "' , 'tableAbout', '" + (IsWebPartPage == 0 ? "0" : "1") + "');\"><img src='../images/Lite/helpIcon.gif' id='tableHelpIcon' alt='' border='0' /></a></td></tr></table>";
        }

        controlTitle.Controls.Add(boxTopLeft);
        boxTopLeft.Dispose();

        boxTopLeft = new HtmlTableCell();
        boxTopLeft.Attributes.Add("class", "mainBoxTopRight");
        boxTopLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        controlTitle.Controls.Add(boxTopLeft);
        boxTopLeft.Dispose();
        return controlTitle;
    }

    /// <summary>
    /// Renders one chart: an error element for this call becomes an error row; otherwise the data
    /// is queued for the client-side Control and an embedded movie is added with the chart id. Both
    /// paths end with a bottom row, so the frame stays closed.
    /// </summary>
    private void createChartControl(int realId, int id, string title, XmlNode controlDataNode)
    {
        try
        {
            // "//" searches the whole response document, not just this call, but the callId match
            // still ties the error to this control.
            XmlNode errorNode = controlDataNode.SelectSingleNode("//error[@callId=\"" + id.ToString() + "\"]");
            if (errorNode != null)
            {
                throw new ApplicationException(errorNode.InnerText);
            }
            // Title and call XML are JavaScript-string-encoded because they go between double
            // quotes in the script block.
            js.AppendFormat("new Control({0}, {1}, \"{2}\", \"{3}\", \"{4}\");\n", realId.ToString(), id.ToString(), "Chart", HttpUtility.JavaScriptStringEncode(title), HttpUtility.JavaScriptStringEncode(controlDataNode.OuterXml));
            // The movie receives the instance id through flashVars as chartid, and the object is
            // named FlexChart_ plus the same id.
            string flashString = @"<table width='100%' height='200' style='table-layout:fixed;'><tr><td><object classid='clsid:D27CDB6E-AE6D-11cf-96B8-444553540000'
			            id='FlexChart_" + id.ToString() + @"' width='100%' height='100%'
			            codebase='http://fpdownload.macromedia.com/get/flashplayer/current/swflash.cab'>
			            <param name='movie' value='../Controls/Flex/FlexChart/FlexChart.swf' />
			            <param name='quality' value='high' />
			            <param name='bgcolor' value='#869ca7' />
			            <param name='allowScriptAccess' value='sameDomain' />
                        <param name='wmode' value='transparent' />
			            <param name='flashVars' value='chartid=" + id.ToString() + @"' />
			            <embed src='../Controls/Flex/FlexChart/FlexChart.swf' quality='high' bgcolor='#869ca7' flashVars='chartid=" + id.ToString() + @"' 
				            width='100%' height='100%' name='FlexChart_" + id.ToString() + @"' align='middle'
				            play='true'
				            loop='false'
				            quality='high'
                            wmode='transparent'
				            allowScriptAccess='sameDomain'
				            type='application/x-shockwave-flash'
				            pluginspage='http://www.adobe.com/go/getflashplayer'>
			            </embed>
	            </object></td></tr></table>";

            HtmlTableRow flashViewer = new HtmlTableRow();
            HtmlTableCell flashCell = new HtmlTableCell();
            flashCell.ColSpan = 3;
            flashCell.Attributes.Add("class", "mainBoxChart");
            flashCell.Align = "center";
            flashCell.InnerHtml = flashString;
            flashViewer.Cells.Add(flashCell);
            controlTable.Controls.Add(flashViewer);
            controlTable.Controls.Add(createChartBottom());
        }
        catch (Exception ex)
        {
            // InnerText encodes the exception message, and createControlBottom replaces the
            // chart-specific bottom.
            HtmlTableRow flashViewer = new HtmlTableRow();
            HtmlTableCell flashCell = new HtmlTableCell();
            flashCell.Align = "center";
            flashCell.VAlign = "top";
            flashCell.ColSpan = 3;
            flashCell.Attributes.Add("id", "errorMessage");
            flashCell.Attributes.Add("class", "mainBoxChartError errorText");
            flashCell.InnerText = ex.Message;
            flashViewer.Cells.Add(flashCell);
            flashCell.Dispose();
            controlTable.Controls.Add(flashViewer);
            flashViewer.Dispose();
            controlTable.Controls.Add(createControlBottom());
        }
    }

    /// <summary>
    /// Renders one table: an error element becomes an error row; otherwise a header row, the body
    /// and a footer with the maxRows pref are added. Any exception, including parsing of the data,
    /// falls back to the error row.
    /// </summary>
    private void createTableControl(int realId, int id, string title, XmlNode controlDataNode)
    {
        try
        {
            XmlNode errorNode = controlDataNode.SelectSingleNode("//error[@callId=\"" + id.ToString() + "\"]");
            if (errorNode != null)
            {
                throw new ApplicationException(errorNode.InnerText);
            }
            js.AppendFormat("new Control({0}, {1}, \"{2}\", \"{3}\", \"{4}\");\n", realId.ToString(), id.ToString(), "Report", HttpUtility.JavaScriptStringEncode(title), HttpUtility.JavaScriptStringEncode(controlDataNode.OuterXml));
            // The data element holds an XML document as text, so it is parsed a second time before
            // the thead and tbody can be read.
            XmlNode dataNode = controlDataNode.SelectSingleNode("data");
            XmlDocument parsedDoc = new XmlDocument();
            parsedDoc.LoadXml(dataNode.InnerText);
            // Column definitions come from the call node, not from the parsed data;
            // createTableResultsTRs matches them to cells by position.
            XmlNode columnsNode = controlDataNode.SelectSingleNode(".//columns");
            HtmlTableRow tableTitleTR = createTableRowTitle(parsedDoc);
            controlTable.Controls.Add(tableTitleTR);
            HtmlTableRow tableTR = createTable(id, parsedDoc, columnsNode);
            controlTable.Controls.Add(tableTR);
            // The footer number is the maxRows pref (default 100), not the count of rows returned.
            controlTable.Controls.Add(createTableBottom(getMaxNumberOfRows(parsedDoc)));
        }
        catch (Exception ex)
        {
            HtmlTableRow tableViewer = new HtmlTableRow();
            HtmlTableCell tableCell = new HtmlTableCell();
            tableCell.Align = "center";
            tableCell.VAlign = "top";
            tableCell.ColSpan = 3;
            tableCell.Attributes.Add("id", "errorMessage");
            tableCell.Attributes.Add("class", "mainBoxTabError errorText");
            tableCell.InnerText = ex.Message;
            tableViewer.Cells.Add(tableCell);
            tableCell.Dispose();
            controlTable.Controls.Add(tableViewer);
            tableViewer.Dispose();
            controlTable.Controls.Add(createControlBottom());
        }
    }

    /// <summary>
    /// Wraps the body rows in a scrolling div inside a single cell that spans the three title
    /// columns.
    /// </summary>
    private HtmlTableRow createTable(int id, XmlDocument dataDoc, XmlNode columns)
    {
        XmlNode resultsTHs = dataDoc.DocumentElement.SelectSingleNode("//thead");
        XmlNode resultsTRs = dataDoc.DocumentElement.SelectSingleNode("//tbody");
        HtmlTableRow viewerTR = new HtmlTableRow();
        HtmlTableCell tableCell = new HtmlTableCell();
        tableCell.Attributes.Add("class", "mainBoxTab");
        tableCell.ColSpan = 3;
        tableCell.VAlign = "top";
        tableCell.InnerHtml = @"<div class='scroll pageViewTab'>
                                        <table cellpadding='0' cellspacing='0' border='0' width='100%' class='tableText' style='table-layout:fixed;'>" + createTableResultsTRs(resultsTRs, columns) + @"
                                        </table>
                                    </div>";
        viewerTR.Cells.Add(tableCell);
        return viewerTR;
    }

    /// <summary>
    /// Builds the body HTML: one row per tbody child, each followed by a separator row, with the
    /// nth cell formatted by the nth column definition. Rows must not have more cells than there
    /// are column definitions.
    /// </summary>
    private string createTableResultsTRs(XmlNode resultsTRs, XmlNode columns)
    {
        System.Text.StringBuilder ret = new System.Text.StringBuilder();
        // Despite its name, this counts column definitions; it sets the separator's colspan,
        // hidden columns included.
        int rowsCount = columns.ChildNodes.Count;
        int resultNumber = 1;
        int urlIndex = -1;
        foreach (XmlNode resultTR in resultsTRs.ChildNodes)
        {
            string tdType, tdWidth;
            ret.Append("<tr class='mainBoxTabRow'>");
            for (int fIndex = 0; fIndex < resultTR.ChildNodes.Count; fIndex++)
            {
                XmlNode resultTD = resultTR.ChildNodes[fIndex];
                string td = string.Empty;
                // Every column definition needs "type" and "width" attributes, or reading them
                // throws and the whole table becomes an error row.
                tdType = columns.ChildNodes[fIndex].Attributes["type"].Value;
                tdWidth = columns.ChildNodes[fIndex].Attributes["width"].Value;
                // Hidden cells add nothing, since td stays empty.
                if (tdType != "hidden")
                {
                    if (tdType == "SPPage")
                    {
                        // The url column's position is searched once, on the first SPPage cell,
                        // and reused for every later row.
                        if (urlIndex == -1)
                        {
                            for (int i = 0; i < columns.ChildNodes.Count; i++)
                            {
                                if (columns.ChildNodes[i].Attributes["id"].Value == "url")
                                {
                                    urlIndex = i;
                                    break;
                                }
                            }
                        }
                        // The link target comes from this row's url cell, while the link text is
                        // the SPPage cell's own text.
                        string spurl = resultTR.ChildNodes[urlIndex].InnerText;
                        if (fIndex == 0)
                        {
                            // The URL is JavaScript-encoded for the window.open string and then
                            // HTML-encoded for the attribute. The first column also carries the
                            // row number, starting at 1.
                            td = "<td width='" + tdWidth + "'><div>" + resultNumber.ToString() + "<a class='regLink' href='javascript:void 0;' title='" + encodeHtml(resultTD.InnerText + "\r\n" + spurl) + @"' onclick=""window.open('" + encodeHtml(HttpUtility.JavaScriptStringEncode(spurl)) + @"', '_blank', '');"">" + encodeHtml(resultTD.InnerText) + "</a></div></td>";
                        }
                        else
                        {
                            td = "<td class='text_wrapper' width='" + tdWidth + "'><div><a class='regLink' href='javascript:void 0;' title='" + encodeHtml(spurl) + "' onclick=\"window.open('" + encodeHtml(HttpUtility.JavaScriptStringEncode(spurl)) + @"', '_blank', '');"">" + encodeHtml(resultTD.InnerText) + "</a></div></td>";
                        }
                    }
                    else if (fIndex == 0)
                    {
                        // The first non-page column shows the row number with a trailing dot in a
                        // 25-pixel cell before the text; example: third row, "Home" gives "3." and
                        // "Home".
                        td = "<td width='" + tdWidth + "'><table class='regText' cellpadding='0' cellspacing='0' border='0'><tr><td width='25' valign='top' align='right'>" + resultNumber.ToString() + ".</td><td valign='top'>" + encodeHtml(resultTD.InnerText) + "</td></tr></table></td>";
                    }
                    else
                    {
                        td = "<td width='" + tdWidth + "'><div>" + encodeHtml(resultTD.InnerText) + "</div></td>";
                    }
                }
                ret.Append(td);
            }
            ret.Append("</tr>");
            // Called once per data row, so the body alternates data and separator rows.
            ret.Append(createTableRowSeperator(rowsCount));
            resultNumber++;
        }
        return ret.ToString();
    }

    /// <summary>
    /// A full-width empty row with class mainBoxTabSep; colspan is the number of column
    /// definitions.
    /// </summary>
    private string createTableRowSeperator(int rowsCount)
    {
        string tableRowSeparatorString = @"<tr>
                      <td colspan='" + rowsCount.ToString() + @"' class='mainBoxTabSep'></td>
                  </tr>";
        return tableRowSeparatorString;
    }

    /// <summary>
    /// Copies the thead's inner XML as header cells and adds a 30-pixel empty cell at the end.
    /// </summary>
    private HtmlTableRow createTableRowTitle(XmlDocument dataDoc)
    {
        HtmlTableRow tableTitleTR = new HtmlTableRow();
        HtmlTableCell tableTitleCell = new HtmlTableCell();
        XmlNode titles = dataDoc.DocumentElement.SelectSingleNode("//thead");
        tableTitleCell.Attributes.Add("class", "mainBoxTabTitle");
        tableTitleCell.ColSpan = 3;
        // The header markup is inserted as is, not encoded.
        tableTitleCell.InnerHtml = @"<table cellpadding='0' cellspacing='0' border='0' width='100%' class='regText' style='table-layout:fixed;'>
                <tr class='mainBoxTabTitleRow'>
                    " + titles.InnerXml + @"
                <td width='30'></td></tr>
            </table>";
        tableTitleTR.Cells.Add(tableTitleCell);
        return tableTitleTR;
    }

    /// <summary>
    /// Counts the children of the first tbody; returns 0 when there is none.
    /// </summary>
    private int getNumberOfResults(XmlDocument dataDoc)
    {
        XmlNode resultsTRs = dataDoc.DocumentElement.SelectSingleNode("//tbody");
        if (resultsTRs != null)
        {
            return resultsTRs.ChildNodes.Count;
        }
        return 0;
    }

    /// <summary>
    /// Reads maxRows from the parsed data's prefs, 100 by default; a missing prefs element or a
    /// non-numeric value throws, and createTableControl turns that into an error row.
    /// </summary>
    private int getMaxNumberOfRows(XmlDocument dataDoc)
    {
        XmlNode prefs = dataDoc.DocumentElement.SelectSingleNode("//prefs");
        string pref = getPref(prefs.InnerXml, "maxRows", "100");
        return Convert.ToInt32(pref);
    }

    /// <summary>
    /// One-cell row drawn after every control, including those with errors.
    /// </summary>
    private HtmlTableRow createSeperator()
    {
        HtmlTableRow seperatorRow = new HtmlTableRow();
        HtmlTableCell seperatorCell = new HtmlTableCell();
        seperatorCell.Attributes.Add("class", "mainBoxSep");
        seperatorRow.Cells.Add(seperatorCell);
        return seperatorRow;
    }

    /// <summary>
    /// Closing row for a chart: three cells with chart-specific corner and edge classes.
    /// </summary>
    private HtmlTableRow createChartBottom()
    {
        HtmlTableRow bottomTR = new HtmlTableRow();
        HtmlTableCell bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxChartBottomLeft");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxChartBottom");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxChartBottomRight");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        return bottomTR;
    }

    /// <summary>
    /// Closing row for a table, whose middle cell shows the row limit text.
    /// </summary>
    private HtmlTableRow createTableBottom(int rows)
    {
        HtmlTableRow bottomTR = new HtmlTableRow();
        HtmlTableCell bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxTabBottomLeft");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxTabBottom regText1Bold");
        bottomLeft.InnerHtml = "Showing top " + rows.ToString() + " rows";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxTabBottomRight");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        return bottomTR;
    }

    /// <summary>
    /// Closing row for error rows, with the generic box classes.
    /// </summary>
    private HtmlTableRow createControlBottom()
    {
        HtmlTableRow bottomTR = new HtmlTableRow();
        HtmlTableCell bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxBottomLeft");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxBottom");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        bottomLeft = new HtmlTableCell();
        bottomLeft.Attributes.Add("class", "mainBoxBottomRight");
        bottomLeft.InnerHtml = "<img src='../images/Lite/blank.gif' alt='' border='0' width='10' height='1' />";
        bottomTR.Controls.Add(bottomLeft);
        bottomLeft.Dispose();
        return bottomTR;
    }

    /// <summary>
    /// Returns the ctitle pref, or the layout title when ctitle is missing or empty.
    /// </summary>
    private string getControlTitle(string prefsString, string defaultValue)
    {
        string title = getPref(prefsString, "ctitle", string.Empty);
        if (title.Equals(string.Empty))
        {
            return defaultValue;
        }
        return title;
    }

    /// <summary>
    /// Reads a tag value from prefs text with a regex instead of an XML parser, so malformed XML
    /// still works. The match ignores case, and the greedy prefix means the last occurrence of the
    /// tag wins. Example: "&lt;prefs&gt;&lt;entityname&gt;All&lt;/entityname&gt;&lt;/prefs&gt;"
    /// with "entityname" gives "All"; with "maxRows" it gives the default.
    /// </summary>
    private string getPref(string prefsString, string tagName, string defaultValue)
    {
        string ret = string.Empty;
        // The class [^$] excludes only the dollar sign, so a prefs string containing "$" anywhere
        // never matches and the default is returned. A value holding "<" does not match either.
        if (Regex.Match(prefsString, @"^[^$]*<" + tagName + @">([^<]*)<\/" + tagName + @">[^$]*$", RegexOptions.IgnoreCase).Success)
        {
            // The anchored pattern spans the whole string, so replacing it with group 1 leaves
            // only the tag's text.
            ret = Regex.Replace(prefsString, @"^[^$]*<" + tagName + @">([^<]*)<\/" + tagName + @">[^$]*$", "$1", RegexOptions.IgnoreCase);
        }

        // An empty tag counts as missing.
        if (ret.Equals(string.Empty))
        {
            return defaultValue;
        }
        return Regex.Replace(ret, @"\\\\", @"\\");
    }

    /// <summary>
    /// Unlike getPref, parses the prefs as XML and takes the first element with that name anywhere
    /// in the document; an empty text gives the default. Empty or malformed prefs make LoadXml
    /// throw.
    /// </summary>
    private string getCustomPref(string prefsString, string tagName, string defaultValue)
    {
        string ret = string.Empty;
        XmlDocument prefDoc = new XmlDocument();
        prefDoc.LoadXml(prefsString);
        XmlNode rootNode = prefDoc.DocumentElement;
        XmlNode customparam = rootNode.SelectSingleNode("//" + tagName);
        if (customparam != null)
        {
            ret = customparam.InnerText;
        }
        
        if (ret.Equals(string.Empty))
        {
            return defaultValue;
        }
        return ret;
    }

    /// <summary>
    /// Root item id from Util.SPManager; Page_Load uses it as the fallback report id and in the
    /// "0:" source id.
    /// </summary>
    private string getRootId()
    {
        return Util.SPManager.Root.Id.ToString();
    }

    /// <summary>
    /// Copies the requested report with every current filter into the root of the "CONTEXT_BASED"
    /// tree, registers the copy, then generates its data. The order matters: the copy and the
    /// registration use the original ReportId, and only then is ReportId switched to the copy.
    /// </summary>
    private SharePointItem createReport()
    {
        try
        {
            SharePointItem baseReport = vtReportsTree[new Guid(ReportId)];

            int numberOfColumns = Report.NumberOfColumns;
            int selectedGroup = -1;
            VTManager contextBasedVTM = Util.VTManager("CONTEXT_BASED",true);
            SharePointItem destFolder = contextBasedVTM.Root;
            SharePointItem report = null;
            report = vtReportsTree.CopyReportSetPreferences(ReportId, ReportName, "", numberOfColumns, selectedGroup, TimeFrameStart, TimeFrameEnd, TimeFrameTitle, TimeInterval, SourceId, SourceName, SourceTree, SourceUrl, ADUserId, ADUserName, ADGroupId, ADGroupName, SourceType, destFolder, contextBasedVTM);
            // The copy is registered with this fixed minimal prefs string; the actual filters were
            // set on the copy by the call above.
            string reportPref = "<prefs><timeframe>0</timeframe></prefs>";
            ContextBasedReports.New(report.Id, new Guid(ReportId), Guid.Empty, "", "", reportPref);
            
            ReportId = report.Id.ToString();
            // Fills ReportData, which Page_Load parses right after this method returns.
            ReportData = generateContextBasedReport(report.Id);
            
            return report;
        }
        catch (Exception ex)
        {
            // Any failure in copying, registering or generating is wrapped with this prefix;
            // messages from generateContextBasedReport are nested inside it.
            throw new ApplicationException("Failed to create the report. Server Response: "+ex.Message);
        }
    }

    /// <summary>
    /// Requests the generator page with a GET for the given report and returns the whole response
    /// body as text; Page_Load parses that text as XML.
    /// </summary>
    private string generateContextBasedReport(Guid reportId)
    {
        try
        {
            // The base URL comes from the CardioLogRoot app setting and must end with a slash,
            // because the path is appended directly.
            string cardioLogReportGeneratorUrl = System.Configuration.ConfigurationSettings.AppSettings[@"CardioLogRoot"] + @"data/GenerateReports.aspx";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(cardioLogReportGeneratorUrl + "?reportId=" + reportId.ToString() + "&auto=1&contextBased=1");
            request.Method = "GET";
            request.UserAgent = "Java1.2.2";
            // Sends the process's or impersonated identity's default credentials, so the generator
            // must accept that identity.
            request.Credentials = CredentialCache.DefaultCredentials;
            request.Timeout = Util.WebRequestTimeout;
            // GetResponse throws a WebException for an error status or a timeout; it is wrapped
            // below with the stack trace.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                return sr.ReadToEnd();
        }
        catch (Exception ex)
        {
            throw new ApplicationException("Could not generate report. Server Response: " + ex.Message + ", Stack Trace: " + ex.StackTrace.ToString());
        }
    }
    
    /// <summary>
    /// Makes text fit inside a single-quoted JavaScript argument in an HTML attribute; null gives
    /// "".
    /// </summary>
    public string encodeJS(string value)
    {
        if (value == null)
        {
            return "";
        }
        // Backslashes are doubled first, so the escape added on the next line is not doubled
        // again.
        string ret = value.Replace("\\", "\\\\");
        // Double quotes become \' and each run of whitespace becomes one space. Example: 'Top
        // "pages"' followed by a line break and 'list' gives "Top \'pages\' list".
        ret = Regex.Replace(Regex.Replace(ret, "\"", "\\'"), @"\s+", @" ");
        return ret;
    }

    private string encodeJSForClient(string value)
    {
        if ((value == null) || value == "")
        {
            return "";
        }
        if (value.IndexOf(@"\\") == -1)
        {
            return Regex.Replace(value, @"\\", @"\\");
        }
        return value;
    }

    /// <summary>
    /// HTML-encodes and also turns apostrophes into &amp;#39;, because the results are placed in
    /// single-quoted attributes such as title='...'. Null gives "".
    /// </summary>
    private static string encodeHtml(string value)
    {
        if (value == null)
        {
            return "";
        }
        return HttpUtility.HtmlEncode(value).Replace("'", "&#39;");
    }

    /// <summary>
    /// Applied to names and ids read from prefs in readPreferences; returns "" for null or empty
    /// input.
    /// </summary>
    private string encodeJSForServer(string value)
    {
        if ((value == null) || value == "")
        {
            return "";
        }
        if (value.IndexOf(@"\\") != -1)
        {
            return Regex.Replace(value, @"\\", @"\\");
        }
        return value;
    }

    /// <summary>
    /// Returns the prefs of the first row, by order, in layout column 0, when that row is active;
    /// otherwise "".
    /// </summary>
    private string getReportPrefs(CLPage report)
    {
        Hashtable layout = new Hashtable();
        DataRow[] rows = report.Layout.Select("", "[order]");
        int i; int column;
        for (i = 0; i < rows.Length; i++)
        {
            column = Convert.ToInt32(rows[i]["column"].ToString());
            if (!layout.ContainsKey(column))
            {
                layout[column] = new ArrayList();
            }
            ((ArrayList)layout[column]).Add(rows[i]);
        }
        // Only column 0's first control counts; prefs of other controls are never consulted here.
        if (layout.ContainsKey(0))
        {
            int status = Convert.ToInt32(((DataRow)((ArrayList)layout[0])[0])["status"].ToString());
            if (status != 0) // active
            {
                return ((DataRow)((ArrayList)layout[0])[0])["prefs"].ToString();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Like getReportPrefs, but for the control at controlIndex in column 0; an index beyond the
    /// column's rows or an inactive control gives "".
    /// </summary>
    private string getControlPrefs(CLPage report, int controlIndex)
    {
        Hashtable layout = new Hashtable();
        DataRow[] rows = report.Layout.Select("", "[order]");
        int i; int column;
        for (i = 0; i < rows.Length; i++)
        {
            column = Convert.ToInt32(rows[i]["column"].ToString());
            if (!layout.ContainsKey(column))
            {
                layout[column] = new ArrayList();
            }
            ((ArrayList)layout[column]).Add(rows[i]);
        }
        if (layout.ContainsKey(0) && ((ArrayList)layout[0]).Count > controlIndex)
        {
            int status = Convert.ToInt32(((DataRow)((ArrayList)layout[0])[controlIndex])["status"].ToString());
            if (status != 0) // active
            {
                return ((DataRow)((ArrayList)layout[0])[controlIndex])["prefs"].ToString();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Looks at the first two controls of column 0. The first whose prefs declare the Type
    /// parameter wins and its prefs replace OriginalReportPrefs, which initTypeSelect later reads.
    /// </summary>
    private bool IsByTypeReport(CLPage report)
    {
        string controlPrefs = string.Empty;

      controlPrefs = getControlPrefs(report, 0);
      if (IsByTypeControl(controlPrefs)) 
      {
        OriginalReportPrefs.LoadXml(controlPrefs);
        return true;
      }
      controlPrefs = getControlPrefs(report, 1);
      if (IsByTypeControl(controlPrefs)) 
      {
        OriginalReportPrefs.LoadXml(controlPrefs);
        return true;
      }
      return false;
    }

    /// <summary>
    /// True when the prefs contain a customparam0 element whose title attribute is exactly "Type";
    /// empty prefs give false, and malformed prefs throw.
    /// </summary>
    private bool IsByTypeControl(string controlPrefs)
    {
        XmlDocument controlPrefsDoc = new XmlDocument();
        if (controlPrefs != string.Empty)
        {
            controlPrefsDoc.LoadXml(controlPrefs);
        }
        else
            return false;

      if (controlPrefsDoc != null)
      {
        XmlNode rootNode = controlPrefsDoc.DocumentElement;
        // Unlike the URL and AD checks, this XPath runs on the original text, so the element name
        // and "Type" are case-sensitive.
        XmlNode typeParam = rootNode.SelectSingleNode("//customparam0[@title=\"Type\"]");
        if (typeParam != null)
        {
          return true;
        }
        return false;
      }
      return false;
    }

    /// <summary>
    /// Fills typeSelect from the selectValues attribute of the Type parameter, then selects the
    /// option matching SourceType and copies its text to SourcesTypeFilter.
    /// </summary>
    private void initTypeSelect(XmlDocument originalPrefs) 
    {
      if (originalPrefs != null) 
      {
        XmlNode rootNode = originalPrefs.DocumentElement;
        XmlNode userTypeParam = rootNode.SelectSingleNode("//customparam0[@title=\"Type\"]");
        if (userTypeParam != null) 
        {
          // Options are added only while the select is empty, so a select that already holds
          // options keeps them.
          if (typeSelect.Items.Count == 0) 
          {
            string selectValues = userTypeParam.Attributes["selectValues"].InnerText;
            // Format is "text:value" pairs separated by "|". Example: "All:-1|Pages:1" gives the
            // options All (-1) and Pages (1); an item without ":" throws.
            string[] items = selectValues.Split(new char[]{'|'});
            foreach (string item in items) 
            {
              string[] pair = item.Split(new char[]{':'});
              ListItem li = new ListItem(pair[0], pair[1]);
              typeSelect.Items.Add(li);
            }
          }

          // SourceType must equal one of the option values (default "-1"); otherwise FindByValue
          // returns null and the exception reaches Page_Load's handler.
          string selectedValue = SourceType;
          ListItem selectedItem = typeSelect.Items.FindByValue(selectedValue);
          selectedItem.Selected = true;  // to select the option from the options list
          SourcesTypeFilter = selectedItem.Text;
        }
      }

    }

    /// <summary>
    /// True when the stored prefs have an entityid whose text is "static". The XML is lowercased
    /// first, so tag and value match in any case.
    /// </summary>
    private bool IsByUrlReport(XmlDocument originalPrefs)
    {
      if (originalPrefs != null && originalPrefs.DocumentElement != null)
      {
        XmlDocument emulOriginalPrefs = new XmlDocument();
        // The whole document is lowercased and reparsed, so the check does not depend on the case
        // of the stored names.
        emulOriginalPrefs.InnerXml = originalPrefs.InnerXml.ToLower();

        XmlNode rootNode = emulOriginalPrefs.DocumentElement;
        XmlNode entityidParam = rootNode.SelectSingleNode("//entityid");
        if (entityidParam != null && entityidParam.InnerText == "static")
        {
          return true;
        }
        else
          return false;
      }
      return false;       
    }

    /// <summary>
    /// Same check as IsByUrlReport, but on adgroup; "static" there hides the AD filter.
    /// </summary>
    private bool IsNoADFilterReport(XmlDocument originalPrefs)
    {
        if (originalPrefs != null && originalPrefs.DocumentElement != null)
        {
            XmlDocument emulOriginalPrefs = new XmlDocument();
            emulOriginalPrefs.InnerXml = originalPrefs.InnerXml.ToLower();

            XmlNode rootNode = emulOriginalPrefs.DocumentElement;
            XmlNode adgroupParam = rootNode.SelectSingleNode("//adgroup");
            if (adgroupParam != null && adgroupParam.InnerText == "static")
            {
                return true;
            }
            else
                return false;
        }
        return false;        
    }

    /// <summary>
    /// Shows the error panel in place of the report and logs the exception.
    /// </summary>
    private void showError(Exception ex)
    {
        // Hides the parent window's loading element and shows its report frame, so an embedding
        // page does not keep showing a loading state.
        string errorScript = @"<script>if (parent) {parent.document.all['loadingDiv'].style.display = 'none';parent.document.all['reportFrame'].style.display = '';}</script>";
        Page.RegisterClientScriptBlock("error", errorScript);
        phError.Visible = true;
        LblErrorText.Text = ex.Message + "<br />See Event Viewer for more details.";
        phReport.Visible = false;
        // The exception is written to the event log with the source "CardioLog", which the on-page
        // message points the user to.
        Util.WriteEventLogEntry("CardioLog", ex, EventLogEntryType.Error);
    }

}
