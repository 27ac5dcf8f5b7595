/*
 * Points a tracking agent at a chosen host, port and protocol, adds a tracking script to the
 * SharePoint CORE.JS files, and then guides the user through testing and troubleshooting. On the
 * first load the form is filled from the stored Agent management record. On every request the
 * script text is rebuilt into the code field, which the append step reuses later. AddTrackingCode
 * calls updateDomainName to rewrite the stored agent URL and AgentEmbed.aspx, then scans
 * TEMPLATE\LAYOUTS and appends the script to each CORE.JS that lacks it. The A, B and C link
 * handlers swap help panels, and MoveToStep3ConfigureTree counts recent events to decide whether
 * the agent is marked as configured.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CardioLog.API;
using CardioLog.API.SystemSettings;
using System.IO;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

public class Configuration_Step2 : System.Web.UI.Page
{
    private int stepId = 2;
    /// <summary>
    /// Holds the tracking script from getTrackingCode without script tags. showTrackingCode sets it
    /// on every request, and addMOSS2007TrackingCode appends it to each CORE.JS, so it must be
    /// filled before AddTrackingCode runs.
    /// </summary>
    private string code = string.Empty;
    public bool success;

    protected Configuration_inc_WizTopl Left1;
    protected HtmlGenericControl LblSuccess;
    protected HtmlGenericControl LblWarning;
    protected HtmlGenericControl LblError;
    protected HtmlGenericControl LblStatus;
    protected TextBox TxtTrackingCode;
    protected HtmlAnchor advancedTitle;
    protected TextBox TxtDomainName;
    protected RequiredFieldValidator rfvTxtDomainName;
    protected TextBox TxtPort;
    protected CheckBox chkSSL;
    protected HtmlGenericControl advanced;
    protected TextBox txtTemplatesDir;
    protected PlaceHolder phTemplatesDir;
    protected RadioButtonList radioAddTrackingCode;
    protected TextBox TxtSharePointServerName;
    protected RequiredFieldValidator rfvTxtSharePointServerName;
    protected HtmlInputHidden txtServiceId;
    protected PlaceHolder FormFields;
    protected LinkButton A1;
    protected LinkButton A2;
    protected LinkButton A3;
    protected HtmlGenericControl divTestAgent;
    protected LinkButton B1;
    protected LinkButton B2;
    protected LinkButton B3;
    protected LinkButton B4;
    protected HtmlGenericControl divTroubleShootAgent;
    protected HtmlGenericControl divAgentStatus;
    protected LinkButton C1;
    protected LinkButton C2;
    protected LinkButton C3;
    protected HtmlGenericControl divResultAgent;
    protected PlaceHolder phTroubleshootAgent;
    protected HtmlInputButton btnSkip;
    protected Button btnNext;
    protected HtmlInputButton clientNext;
    protected HtmlForm Form1;

    /// <summary>
    /// Fills the form from stored settings only on the first request, so values the user typed
    /// survive postbacks. The skip button shows only when an earlier run stored AgentConfigured as
    /// 1.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            if (!Page.IsPostBack)
            {
                bool AgentConfigured = (GlobalSettings.Get("Wizard", "AgentConfigured") == "1");
                if (AgentConfigured)
                    btnSkip.Style["display"] = "";
                else
                    btnSkip.Style["display"] = "none";

                Step2InstallAgent();
            }

            // Hides all three status labels before any click handler runs, so each handler starts
            // clean. Validate runs here so that updateDomainName and AddTrackingCode can read
            // Page.IsValid.
            displayStatusDiv("none");
            Page.Validate();
            // Rebuilt on each request because the page object, and so the code field, is created
            // fresh for every request.
            showTrackingCode();
        }
        catch (Exception ex)
        {
            // A failure, such as an unreadable settings store or script template, is shown in the
            // error label instead of escaping the page.
            displayStatusDiv("error");
            LblError.InnerHtml = ex.Message;
        }
    }

    /// <summary>
    /// Prefills the host, port and SSL box from the URL and server name of the first Agent
    /// management record.
    /// </summary>
    private void Step2InstallAgent()
    {
        TxtDomainName.Text = getDomainName();
        TxtPort.Text = getPort();
        chkSSL.Checked = RequireSecureChannel();
        getAgentSPRegistrySettings();
    }

    private void getAgentSPRegistrySettings()
    {
        // Suggests the local machine name only when the field is empty and Is_MOSS_Or_WSS30_Server
        // accepts that name, so a value the user typed is never overwritten.
        if (TxtSharePointServerName.Text.Length == 0 && CardioLog.API.SystemSettings.SharePoint.Is_MOSS_Or_WSS30_Server(Environment.MachineName))
        {
            TxtSharePointServerName.Text = Environment.MachineName;
        }
    }

    private void showTrackingCode()
    {
        code = getTrackingCode();
        // Wraps the script in script tags for display so it can be pasted into a page. The code
        // field itself stays without tags because it is appended into a .js file.
        TxtTrackingCode.Text = "<script  type=\"text/javascript\">" + Environment.NewLine + code + Environment.NewLine + "</script>";
    }

    /// <summary>
    /// Returns false without changing anything when validation failed. Otherwise it checks the host
    /// and port, rewrites the first agent record's URL and server name, patches AgentEmbed.aspx and
    /// refreshes the script. Any error is shown in the error label and reported as false.
    /// </summary>
    private bool updateDomainName()
    {
        if (!Page.IsValid) return false;

        try
        {

            Management[] management = Management.Get(Management.ComponentType.Agent);
            string srvname = TxtDomainName.Text;
            string srvoldname = management[0].ServerName;
            string srvport = TxtPort.Text;
            string srvoldport = getPort();

            if (Uri.CheckHostName(srvname) == UriHostNameType.Unknown)
            {
                throw new Exception("The server name is not a valid host name or IP address.");
            }
            // An empty port means the scheme default is used. Otherwise one to five digits are
            // required, so '8080' passes and '80a' throws.
            if (srvport != string.Empty && !Regex.IsMatch(srvport, @"^[0-9]{1,5}$"))
            {
                throw new Exception("The port must be a number.");
            }

            // retrieve the base agent's web application directory
            string aginstallDir = management[0].Url.Substring(0, management[0].Url.IndexOf(management[0].Name));

            string portname = "http";
            if (chkSSL.Checked)
            {
                portname = portname + "s";
            }
            string baseurl = portname + "://" + srvname;
            if (srvport != string.Empty)
            {
                baseurl = baseurl + ":" + srvport + "/";
            }
            else
            {
                baseurl = baseurl + "/";
            }

            // The agent URL becomes the base URL plus the record's Name, so getPort and
            // RequireSecureChannel read back the new values on the next load.
            management[0].Url = baseurl + management[0].Name;
            management[0].ServerName = srvname;
            management[0].Update();

            // aginstallDir was taken from the old URL before it was overwritten above. Passing it
            // with the new base URL to UpdateFile targets the old install base text inside
            // AgentEmbed.aspx in the agent directory.
            string agentfile = management[0].Directory + @"\AgentEmbed.aspx";
            CardioLog.API.Util.UpdateFile(agentfile, aginstallDir, baseurl);

            // This second UpdateFile call is given the EventCollectorPath line as it reads with
            // the new base URL, so it has to run after the first call. The new value is the first
            // EventCollector record's URL plus /monitor.aspx.
            Management[] eventCollector = Management.Get(Management.ComponentType.EventCollector);
            string eventCollectorPath = eventCollector[0].Url + "/monitor.aspx";
            CardioLog.API.Util.UpdateFile(agentfile, "element.EventCollectorPath = \"" + baseurl + "EventCollector/monitor.aspx\"", "element.EventCollectorPath = \"" + eventCollectorPath + "\"");

            // Refreshes code so the script appended to CORE.JS afterwards carries the new agent
            // URL.
            showTrackingCode();

            return true;

        }
        catch (Exception ex)
        {
            displayStatusDiv("error");
            LblError.InnerHtml = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Shows at most one of the three labels. Any other value, such as 'none', hides all three, and
    /// LblStatus is left untouched.
    /// </summary>
    private void displayStatusDiv(string statusDiv)
    {
        LblError.Style["display"] = (statusDiv == "error") ? "block" : "none";
        LblWarning.Style["display"] = (statusDiv == "warning") ? "block" : "none";
        LblSuccess.Style["display"] = (statusDiv == "success") ? "block" : "none";
    }

    /// <summary>
    /// Option 1 updates the agent URL and then appends the script to every CORE.JS found. Option 0
    /// changes no files. Both hide the form, show the test instructions and disable Next; any other
    /// value does nothing.
    /// </summary>
    protected void AddTrackingCode(object sender, EventArgs e)
    {
        switch (radioAddTrackingCode.SelectedValue)
        {
            case "1":
                if (!Page.IsValid) return;
                // A failed update has already shown its error, so the file step is skipped.
                if (!updateDomainName()) break;
                try
                {
                    StringBuilder sbSuccessMsg = new StringBuilder();

                    List<string> coreJsFiles = getCoreJsFiles();

                    foreach(string coreJsFile in coreJsFiles)
                    {
                        if (addMOSS2007TrackingCode(coreJsFile)) // add tracking code
                        {
                            sbSuccessMsg.Append("<br />" + coreJsFile);
                        }
                    }

                    // The success list is empty when every CORE.JS found already had the marker or
                    // when none was found; both cases give the same warning.
                    if (sbSuccessMsg.Length > 0)
                    {
                        displayStatusDiv("success");
                        LblSuccess.InnerHtml = "The tracking code was added succesfully to the following SharePoint 2007 CORE.js files:<span style='font-size:10px;'>" + sbSuccessMsg.ToString() + "</span>";
                    }
                    else
                    {
                        displayStatusDiv("warning");
                        LblWarning.InnerHtml = "Warning: The tracking code was not installed because all CORE.js files on the '" + TxtSharePointServerName.Text + "' SharePoint 2007 Server already contain a CardioLog tracking code.";
                    }

                    // Reached only when nothing threw, so after an error the form stays visible
                    // for corrections such as a manual TEMPLATE path.
                    FormFields.Visible = false;
                    TestAgent();
                    btnNext.Enabled = false;
                }
                catch (Exception ex)
                {
                    displayStatusDiv("error");
                    LblError.InnerHtml = ex.Message;
                }
                break;
            case "0":
                FormFields.Visible = false;
                btnNext.Enabled = false;
                TestAgent();
                break;
        }
    }

    /// <summary>
    /// Returns the stored server name of the first Agent record. An empty record array surfaces as
    /// an exception that Page_Load shows.
    /// </summary>
    private string getDomainName()
    {
        try
        {
            Management[] management = Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.Agent);
            return management[0].ServerName;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    private string getPort()
    {
        try
        {
            string port = string.Empty;
            Management[] management = Management.Get(Management.ComponentType.Agent);
            string url = management[0].Url;
            int http_n_start = url.IndexOf(":");
            int http_n_end = url.IndexOf(":", http_n_start + 1);
            if (http_n_end != -1)
            {
                port = url.Substring(http_n_end + 1, url.LastIndexOf("/") - (http_n_end + 1));
            }
            return port;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Treats the agent as SSL when 'https' appears anywhere in its stored URL; an empty URL gives
    /// false.
    /// </summary>
    private bool RequireSecureChannel()
    {
        try
        {
            Management[] management = Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.Agent);
            string url = management[0].Url;
            if (url != string.Empty && url.IndexOf("https") != -1)
            {
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Reads core_js_tracking_code.txt from the agent directory and fills its empty script.src
    /// assignment with the agent URL plus /AgentEmbed.aspx. The pattern needs exactly one
    /// whitespace character on each side of the equals sign; any other spacing leaves the text
    /// unchanged.
    /// </summary>
    private string getTrackingCode()
    {
        try
        {
            Management[] management = Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.Agent);
            string agentEmbedFile = management[0].Url + "/AgentEmbed.aspx";
            string code = System.IO.File.ReadAllText(management[0].Directory + @"\core_js_tracking_code.txt");

            // replace the script.src tag
            string oldScriptSrc = @"script\.src[\s]=[\s]""\"";";
            // The appended Math.random term gives each page load a different query string.
            string newScriptSrc = "script.src = \"" + agentEmbedFile + "?env=MOSS2007&r=\"+Math.random()*100000;";
            code = Regex.Replace(code, oldScriptSrc, newScriptSrc);

            return code;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Resolves the TEMPLATE directory, then returns the CORE.JS path from each LAYOUTS subfolder
    /// whose name is exactly four digits. The list may be empty, and errors are rethrown for
    /// AddTrackingCode to show.
    /// </summary>
    private List<string> getCoreJsFiles()
    {
        List<string> coreJsFiles = new List<string>();

        try
        {
            SortedList<string, string> JSFiles = new SortedList<string, string>();

            string templatesDir = string.Empty;

            // templates directory was not set by user
            if (txtTemplatesDir.Text.Length == 0)
            {
                // Tries the 2007 template path lookup first and falls back to the WSS lookup. When
                // both fail, the manual path box is shown and focused, and the error asks for a
                // full path.
                bool success = false;
                try
                {
                    templatesDir = CardioLog.API.SystemSettings.SharePoint.GetSharePoint2007TemplatePath(TxtSharePointServerName.Text);
                    success = true;
                }
                catch
                {
                    success = false;
                }
                if (!success)
                {
                    try
                    {
                        templatesDir = CardioLog.API.SystemSettings.SharePoint.GetWSSTemplatePath(TxtSharePointServerName.Text);
                    }
                    catch
                    {
                        phTemplatesDir.Visible = true;
                        txtTemplatesDir.Focus();
                        throw new Exception("Cannot retrieve the SharePoint 'TEMPLATE' directory path for machine '" + TxtSharePointServerName.Text + "'. Please specify the full path.");
                    }
                }
                // Turns a local path on the server into an administrative share path. For example,
                // server sp01 and C:\X\TEMPLATE become \\sp01\C$\X\TEMPLATE.
                templatesDir = @"\\" + TxtSharePointServerName.Text + @"\" + templatesDir.Replace(@":\", @"$\");
            }
            else
            {
                // A path the user typed is used as given, apart from trimming, so it must already
                // be reachable from this machine.
                templatesDir = txtTemplatesDir.Text.Trim();
            }

            // Adds a trailing backslash if needed so that LAYOUTS is joined as a subfolder.
            if (!templatesDir.EndsWith(@"\")) templatesDir = templatesDir + @"\";

            // Reveals the manual path box so the location can be corrected on the next postback.
            if (!System.IO.Directory.Exists(templatesDir))
            {
                phTemplatesDir.Visible = true;
                throw new Exception("Directory does not exists: " + templatesDir + ". Please specify the full path for the SharePoint 2007 'TEMPLATE' directory.");
            }

            string layoutsDir = templatesDir + "LAYOUTS";
            string[] directories = Directory.GetDirectories(layoutsDir);

            foreach(string layoutLangDir in directories)
            {
                DirectoryInfo langDirInfo = new DirectoryInfo(layoutLangDir);
                // Keeps only four-character names that contain no non-digit, so 1033 passes while
                // 'images' and '10330' do not.
                if (langDirInfo.Name.Length == 4 && !Regex.IsMatch(langDirInfo.Name, @"[^0-9]"))
                {
                    string coreJsFile = layoutLangDir + @"\CORE.JS";
                    // Language folders without a CORE.JS are skipped without any message.
                    if (File.Exists(coreJsFile))
                    {
                        coreJsFiles.Add(coreJsFile);
                    }
                }
            }

            return coreJsFiles;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Returns false and leaves the file alone when the marker is already present. Otherwise it
    /// copies the file to a backup named with the sortable timestamp minus colons and dashes
    /// (yyyyMMddTHHmmss), appends code, and returns true.
    /// </summary>
    private bool addMOSS2007TrackingCode(string jsFile)
    {
        try
        {
            // check if the core.js file is already tracked
            if (!hasMOSS2007TrackingCode(jsFile))
            {
                // backup the file
                System.IO.File.Copy(jsFile, jsFile + "." + DateTime.Now.ToString("s").Replace(":", "").Replace("-",""));

                // Appending runs only after the backup copy succeeded. The using block closes the
                // file even if the write throws.
                using (StreamWriter w = System.IO.File.AppendText(jsFile))
                {
                    w.WriteLine(code);
                }
                return true;
            }
            else return false;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Detection depends on a fixed start-marker comment. The template text must contain that
    /// marker for repeat runs to skip files that already have the script.
    /// </summary>
    private bool hasMOSS2007TrackingCode(string jsFile)
    {
        try
        {
            string jsFileContent = File.ReadAllText(jsFile);

            if (jsFileContent.IndexOf("//Dordalio tracking code start") > -1)
            {
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    private string getAgentTestUrl()
    {
        Management[] management = Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.Agent);
        string agentEmbedFile = management[0].Url + "/AgentEmbed.aspx";

        return agentEmbedFile;
        
    }

    /// <summary>
    /// Writes fixed test instructions into LblStatus, reveals phTroubleshootAgent and always
    /// returns true.
    /// </summary>
    private bool TestAgent()
    {
        LblStatus.InnerHtml = "\r\n<br><div class='wizSubTitle'>Testing the Tracking Agent</div>\r\n" +
        "<ol class='wizList'>\r\n" +
        "<li>Browse 3 SharePoint 2007 portal pages which include the tracking agent code.</li> \r\n" +
        "<li>Press Ctrl+F12 (or Alt+F12). The <b>SharePoint 2007 Agent</b> Console should pop-up, displaying the ID number for the most recent monitored action (event).</li>\r\n" +
        "<li>To close the console, press Ctrl+F12 (or Alt+F12).</li>\r\n" +
        "</ol>";

        phTroubleshootAgent.Visible = true;

        return true;
    }

    /// <summary>
    /// Shared click handler for B1 to B4. The sender's ID selects the help text placed in
    /// divAgentStatus, and the result question panel is shown afterwards. Any other ID leaves the
    /// text empty.
    /// </summary>
    protected void HandleTroubleShootAgent(object sender, EventArgs e)
    {
        displayStatusDiv("none");
        divAgentStatus.InnerHtml = "";
        divTroubleShootAgent.Visible = false;

        // The cast assumes the sender is a LinkButton; wiring this handler to another control type
        // would throw InvalidCastException.
        switch (((LinkButton)sender).ID)
        {
            case "B1":
                divAgentStatus.InnerHtml =
                "<div class='wizSubtitle' style='padding-bottom:0px'>Nothing happenes when I click Ctrl+F12. No pop-up appears.</div>\r\n" +
                "<ol class='wizList'>\r\n" +
                "<li>Delete your Internet Explorer Temporary Internet Files</li>\r\n" +
                "<li>Verify that you have added the tracking agent code to all of the SharePoint 2007 front-ends in your farm. For each front-end - \r\nbrowse to the CORE.js file [http://SharePointServer/_layouts/1033/Core.js] and verify that the Dordalio tracking code has been added to the end of the file.</li>\r\n" +
                "<li>If you have copied the tracking code on your own - to a common .js file, verify that you have removed the opening and closing &lt;script&gt; tags.</li>\r\n" +
                "</ol>";
                break;

            case "B2":
                divAgentStatus.InnerHtml =
                "<div class='wizSubtitle' style='padding-bottom:0px'>I get a login box</div>\r\n" +
                "<ol class='wizList' style='margin-top:7px;margin-bottom:0px'>\r\n" + 
                "<li>In Internet Explorer, click Tools > Internet Options > Security > Custom Level > User Authentication > Logon > 'Choose Automatic logon with user name and password'.</li>\r\n" +
                "<li>Verify that the ValvaRo directory files (under the CardioLog Lite Installation Directory) have Read permissions for all portal users and for the CardioLogLiteApplicationPool account.</li>\r\n" +
                "<li>If you still get a login box, install the ValvaRo web application on the SharePoint machine -\r\n" +
                "<ol class='wizList' style='margin-bottom:0px'>\r\n" +
                "<li>Create a new ValvaRo virtual directory on the SharePoint machine. Set the following properties for the new virtual directory - ASP.NET 2.0, Inetgrated Windows Authentication (un-check anonymous)\r\n" +
                "<li>Copy the files from [CardioLog Lite Installation Directory]\\ValvaRo to the new virtual directory <br>\r\n" +
                "<li>In your SharePoint Core.js file, change the domain and port to the new ValvaRo location - <br>\r\n" +
                "<div class='wizCode'></span>script.src = 'http://<span class='wizYellowHighlight'>server:port</span>/ValvaRo/AgentEmbed.aspx?env=MOSS2007&r='+Math.random()*100000; </div>\r\n" +
                "<li>In the new ValvaRo directory, change the domain and port in the AgentEmbed.aspx file - <br>\r\n" +
                "<div class='wizCode'>\r\n" +
                "element.TunnelPath = 'http://<span class='wizYellowHighlight'>server:port</span>/ValvaRo/tunnel.aspx'; <br>\r\n" +
                "element.AgentDirectory = 'http://<span class='wizYellowHighlight'>server:port</span>/ValvaRo'; <br>\r\n" +
                "element.HelpletFile = ''; <br>\r\n" +
                "element.AgentBaseLocation = 'http://<span class='wizYellowHighlight'>server:port</span>/ValvaRo/agentBaseEmbed.aspx';\r\n" +
                "</div></ol></li>\r\n" +
                "</ol>";
                break;

            case "B3":
                divAgentStatus.InnerHtml =
                 "<div class='wizSubtitle' style='padding-bottom:0px'>I get a JavaScript error on the page</div>\r\n" +
                 "<ol class='wizList'>\r\n" +
                 "<li>Send the JavaScript error message to <a href='http://www.vendor-support.example/site/Support/' style='font-size:11px' target='_blank'>Dordalio Support</a>.\r\n" +
                 "<li>Remove the tracking code from your SharePoint portal. <a href='http://www.vendor-support.example/site/downloads/Uninstall-CardioLog-SharePoint-Agent.pdf' style='font-size:11px' target='_blank'>How?</a>.\r\n" +
                 "</ol>";
                break;

            case "B4":
                divAgentStatus.InnerHtml =
                "<div class='wizSubtitle' style='padding-bottom:0px'>I get a browser security message</div>\r\n" +
                "<br/>\r\nThe CardioLog Lite tracking agent can be easily configured to work with SSL. Do the following:\r\n" +
                "<ol class='wizList'>\r\n" +
                "<li>Configure the CardioLogLite web site to enable both http and https calls (set an SSL port and add a server certificate). <br>\r\n" +
                "<li>Change the Url protocol and port in the following locations:\r\n<br/>\r\n" +
                "SharePoint CORE.js file (on all web-fronts) - <br>\r\n" +
                "<div class=wizCode>script.src = 'https://<span class='wizYellowHighlight'>server:port</span>/ValvaRo/AgentEmbed.aspx?env=MOSS2007&r='+Math.random()*100000;</div>\r\n" +
                "<br/>[CardioLog Lite installation directory]\\ValvaRo\\AgentEmbed.aspx - <br/>\r\n" +
                "<div class=wizCode>\r\n" +
                "element.TunnelPath = 'https://<span class='wizYellowHighlight'>server:port</span>/ValvaRo/tunnel.aspx'; <br/>\r\n" +
                "element.AgentDirectory = 'https://<span class='wizYellowHighlight'>server:port</span>/ValvaRo'; <br/>\r\n" +
                "element.HelpletFile = ''; <br/>\r\n" +
                "element.AgentBaseLocation = 'https://<span class='wizYellowHighlight'>server:port</span>/ValvaRo/agentBaseEmbed.aspx';\r\n" +
                "</div></li></ol>";
                break;
        }

        divResultAgent.Visible = true;
    }

    /// <summary>
    /// Handles A1 to A3. A1 goes on to the event check, A2 shows the no-events help, and A3 opens
    /// the troubleshooting menu.
    /// </summary>
    protected void HandleTestAgent(object sender, EventArgs e)
    {
        displayStatusDiv("none");
        divAgentStatus.InnerHtml = "";
        divResultAgent.Visible = false;
        divTestAgent.Visible = false;

        switch (((LinkButton)sender).ID)
        {
            case "A1": //success
                MoveToStep3ConfigureTree();
                break;

            case "A2": //Last event # is none  
                divAgentStatus.InnerHtml =
                 "<div class='wizSubtitle'>The 'Last Event #' is 'None' </div>\r\n" +
                "<br/>                    \r\n" +
                "<ol class='wizList'>\r\n" +
                "<li>Verify that the EventCollector web application directory security allows Anonymous Access:<br/>\r\n" +
                "Go to IIS Manager > Web Sites > CardioLogLite > EventCollector > Properties > Directory Security > Edit > Check 'Enable anonymous access'\r\n" +
                "<li>If this did not solve the problem, then go to a SharePoint 2007 portal page which includes the tracking agent code, press Ctrl+F10, copy the script prompt text and send it to <a target='_blank' href='http://www.vendor-support.example/site/Support/' style='font-size:11px'>Dordalio Support</a>.\r\n" +
                "</ol>\r\n";

                // Swaps the server Next button for the client-side one so the user can continue
                // even without confirmed events.
                btnNext.Visible = false;
                clientNext.Style["display"] = "block";
                break;

            case "A3": //Cannot see any agent AR 
                divTroubleShootAgent.Visible = true;
                break;
        }
    }

    /// <summary>
    /// C1 and C2 both go on to the event check, and C3 returns to the troubleshooting menu. Unlike
    /// the other handlers, this one leaves the status labels as they were.
    /// </summary>
    protected void HandleResultAgent(object sender, EventArgs e)
    {
        divAgentStatus.InnerHtml = "";
        divResultAgent.Visible = false;

        switch (((LinkButton)sender).ID)
        {
            case "C1": //success
                MoveToStep3ConfigureTree();
                break;

            case "C2": //slow agent response
                MoveToStep3ConfigureTree();
                break;

            case "C3":
                divTroubleShootAgent.Visible = true;
                break;
        }
    }

    /// <summary>
    /// Switches to the client Next button whether or not events are found, then counts events from
    /// both log tables over the lookback window.
    /// </summary>
    private void MoveToStep3ConfigureTree()
    {
        //verify that events were collected
        btnNext.Visible = false;
        clientNext.Style["display"] = "block";

        int defaultEventsPeriod;
        // The window in hours comes from DefaultEventsPeriod. A null or empty value falls back to
        // 24, and a non-numeric value makes Int32.Parse throw. For example, a value of 48 looks
        // back two days from now.
        string defaultEventsPeriodValue = GlobalSettings.Get("CardioLog", "DefaultEventsPeriod");
        if (defaultEventsPeriodValue != null && defaultEventsPeriodValue != "")
        {
            defaultEventsPeriod = Int32.Parse(defaultEventsPeriodValue);
        }
        else
        {
            //set 24 hours as default
            defaultEventsPeriod = 24;
        }

        DateTime startDate = DateTime.Now.AddHours(-defaultEventsPeriod);

        // An event in either table, the temporary one or the main one, counts as success.
        long events_Count = EventLog.Count(startDate, "", "tab_temp_event_log", false);
        long events_Count_Arch = EventLog.Count(startDate, "", "tab_event_log", false);

        if (events_Count == 0 && events_Count_Arch == 0)
        {
            displayStatusDiv("warning");
            LblWarning.InnerHtml = "Warning: no events collected!\r\n" +
                "<br/>\r\n" +
                "Contact <a target='_blank' href='http://www.vendor-support.example/site/Support/' style='font-size:11px'>Dordalio Support</a> for assistance with the SharePoint 2007 tracking agent configuration.\r\n";
            return;
        }
        else
        {
            displayStatusDiv("success");
            LblSuccess.InnerHtml = "Usage events collected successfully!";

            btnSkip.Style["display"] = "none";
            // Storing AgentConfigured as 1 is what makes Page_Load show the skip button on later
            // visits.
            GlobalSettings.Set("Wizard", "AgentConfigured", "1");
        }
    }
}
