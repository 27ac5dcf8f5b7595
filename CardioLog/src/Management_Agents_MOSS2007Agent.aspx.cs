/*
 * Installs a page-tracking script into SharePoint 2007 layout CORE.JS files. The script comes from
 * a template file in the agents directory, with its empty script.src filled by the agent's
 * AgentEmbed.aspx URL. Page_Load rebuilds it into the code field on every request, so the handlers
 * append exactly that text. UpdateDomainName replaces the agents server name in AgentEmbed.aspx
 * and in the stored management record, then rebuilds the script. AddTrackingCode locates the
 * TEMPLATE directory and finds each LAYOUTS subfolder named by four digits that holds CORE.JS. It
 * appends the script to every such file lacking the start marker, after first copying the file to
 * a timestamped backup.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using CardioLog.API;
using SystemSettings = CardioLog.API.SystemSettings;
using System.Text;
using System.Collections.Generic;

public partial class Management_Agents_MOSS2007Agent : System.Web.UI.Page
{
    /// <summary>
    /// Filled by showTrackingCode from Page_Load before any event handler runs, so
    /// addMOSS2007TrackingCode always appends the current script.
    /// </summary>
    string code = String.Empty;
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!this.Page.IsPostBack)
        {                
            // Seeded only on first load, so a postback keeps whatever the user typed.
            TxtDomainName.Text = getDomainName();
        } 
        showTrackingCode();

        getSPRegistrySettings();
        
    }  
    
    private void getSPRegistrySettings()
    {
        // Fills in this machine's name only when the box is empty and Is_MOSS_Or_WSS30_Server
        // reports true for it.
        if (TxtSharePointServerName.Text.Length == 0 && SystemSettings.SharePoint.Is_MOSS_Or_WSS30_Server(System.Environment.MachineName))
        {
            TxtSharePointServerName.Text = System.Environment.MachineName;
        }
    }
    private void showTrackingCode()
    {
        code = getTrackingCode();
        TxtTrackingCode.Text = "<script  type=\"text/javascript\">" + System.Environment.NewLine + code + System.Environment.NewLine + "</script>";

    }
    protected void UpdateDomainName(object sender, EventArgs e)
    {
        try
        {
            // Only the first Agents record is used; an empty array throws
            // IndexOutOfRangeException, which ends up in LblError.
            SystemSettings.Management[] managements = SystemSettings.Management.Get(SystemSettings.Management.ComponentType.Agents);
            string newServerName = TxtDomainName.Text;
            string oldServerName = managements[0].ServerName;
            string agentsEmbedDir = managements[0].Directory + "\\AgentEmbed.aspx";
            // The old name is replaced, in the file and in every occurrence within Url, before
            // ServerName changes, because the old value is what has to be found.
            Util.UpdateFile(agentsEmbedDir, oldServerName, newServerName);
            managements[0].Url = managements[0].Url.Replace(oldServerName,newServerName);
            managements[0].ServerName = newServerName;
            managements[0].Update();   
           
            // Rebuilds the script so the tracking field shows the new URL.
            showTrackingCode();
            
        }
        catch (Exception err)
        {
            LblError.Text = err.Message + "<br/><br/>";
        }
    }
    protected void AddTrackingCode(object sender, EventArgs e)
    {
        if (this.Page.IsValid)
        {
            try
            {
                StringBuilder files = new StringBuilder();
                foreach(string fn in getCoreJsFiles()){                
                    if(addMOSS2007TrackingCode(fn)){
                        files.Append("<br />"+fn);
                    }
                }

                if (files.Length > 0)
                {
                    LblSuccess.Text = "Tracking code was added succesfully to the following " +
                       "SharePoint 2007 CORE.js files:" + files.ToString();
                }
                else
                {
                    LblSuccess.Text = "The tracking code was not installed because all CORE.js files on" +
                        " the '" + TxtSharePointServerName.Text + "' SharePoint 2007 Server already contain a CardioLog tracking code.";
                }
                // The form is hidden after either outcome, including when no file changed.
                FormFields.Visible = false;                
            }
            catch (Exception err)
            {
                LblError.Text = err.Message + "<br/><br/>";
            }
        }
    }

    private string getDomainName()
    {
        string retVal = string.Empty;
        try
        {
            SystemSettings.Management[] managements = SystemSettings.Management.Get(SystemSettings.Management.ComponentType.Agents);
            retVal = managements[0].ServerName;            
        }
        catch (Exception err)
        {
            throw err;
        }
        return retVal; 
    }
    private string getTrackingCode()
    {
        try
        {
            SystemSettings.Management[] managements = SystemSettings.Management.Get(SystemSettings.Management.ComponentType.Agents);
            string agentURL = managements[0].Url + "/AgentEmbed.aspx";

            string code = System.IO.File.ReadAllText(managements[0].Directory + "\\core_js_tracking_code.txt");
                        
            // Each [\s] matches exactly one whitespace character, so the template must read
            // script.src, a space, =, a space, an empty string literal and a semicolon; any other
            // spacing leaves the text unchanged.
            string pattern = "script\\.src[\\s]=[\\s]\"\";";

            // Math.random()*100000 gives each request a different r query value.
            string replace = "script.src = \"" + agentURL + "?env=MOSS2007&r=\"+Math.random()*100000;";

            code = System.Text.RegularExpressions.Regex.Replace(code, pattern, replace);

            return code;
        }
        catch (Exception err)
        {
            throw err;
        }               
    }

    private List<string> getCoreJsFiles()
    {
        List<string> files = new List<string>();
        try
        {
            string templatesDir = string.Empty;

            // With the path box empty, the 2007 lookup is tried first and then the WSS lookup. The
            // path box is revealed with an error only if both throw.
            if (txtTemplatesDir.Text.Length == 0)
            {
                //get the templates folder path from the 2007 server
                //assume that if the templatePath returned is null, the server is not WSS 3.0 or MOSS server
                //instruct the user to manulaly fill out the 12/TEMPLATES dir
                bool success = false;
                try
                {
                    templatesDir = SystemSettings.SharePoint.GetSharePoint2007TemplatePath(TxtSharePointServerName.Text);
                    success = true;
                }
                catch (Exception)
                {
                    success = false;
                }
                if (!success)
                {
                    try
                    {
                        templatesDir = SystemSettings.SharePoint.GetWSSTemplatePath(TxtSharePointServerName.Text);
                    }
                    catch (Exception)
                    {
                        phTemplatesDir.Visible = true;
                        throw new Exception("Cannot retrieve the SharePoint 'TEMPLATE' directory path for machine '" + TxtSharePointServerName.Text + "'. Please fill out the path.");
                    }
                }
                // Turns a local drive path into an administrative share: server sp1 with
                // C:\X\12\TEMPLATE becomes \\sp1\C$\X\12\TEMPLATE.
                templatesDir = "\\\\" + TxtSharePointServerName.Text + "\\" + templatesDir.Replace(":\\", "$\\");                
            }
            else 
            {
                templatesDir = txtTemplatesDir.Text.Trim();
            }
            if (!templatesDir.EndsWith("\\"))
            {
                templatesDir += "\\";
            }
            // The check is case-insensitive and finds the segment anywhere in the path. The
            // backslash appended above lets a path ending in TEMPLATE pass.
            if (templatesDir.ToLower().IndexOf("\\12\\template\\") == -1)
            {
                phTemplatesDir.Visible = true;
                throw new Exception("The SharePoint 'Template' directory path must end with '\\12\\TEMPLATE\\'");
            }

            if (!System.IO.Directory.Exists(templatesDir))
            {
                phTemplatesDir.Visible = true;
                throw new Exception("Directory does not exists: "+templatesDir);
            }

            string[] dirs = System.IO.Directory.GetDirectories(templatesDir + "LAYOUTS");
            foreach (string dir in dirs)
            {
                // Only four-character, all-digit folder names are used, for example 1033 but not
                // 1033a or IMAGES.
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(dir);

                //skip directories with ending not 4 digits numbers
                if (di.Name.Length == 4 && !System.Text.RegularExpressions.Regex.IsMatch(di.Name, @"[^0-9]"))
                {
                                        
                    string fn = dir + "\\CORE.JS";
                                                                          
                    if (System.IO.File.Exists(fn))
                    {
                        files.Add(fn);
                    }
                }
            }
            return files;
        }
        catch (Exception err)
        {
            throw err;
        }
    }

    /// <summary>
    /// True only when the file lacked the marker and was backed up and appended to; false means the
    /// file was left unchanged.
    /// </summary>
    private bool addMOSS2007TrackingCode(string jsFile)
    {       
        try
        {
            // The backup name adds local time in sortable format with colons and hyphens removed
            // (yyyyMMddTHHmmss). File.Copy throws if that name already exists, which stops the
            // remaining files, while files already changed stay changed.
            if (!hasMOSS2007TrackingCode(jsFile))
            {
                //make a backup
                System.IO.File.Copy(jsFile, jsFile + "." + DateTime.Now.ToString("s").Replace(":", "").Replace("-", ""));

                //add tracking code
                using (System.IO.StreamWriter sw = System.IO.File.AppendText(jsFile))
                {
                    // Appends the script text plus a newline at the end of the file.
                    sw.WriteLine(code);
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception err)
        {
            throw err;
        }
    }

    private bool hasMOSS2007TrackingCode(string jsFile)
    {
        try
        {
            string s = System.IO.File.ReadAllText(jsFile);
            // Detection rests only on this exact, case-sensitive marker text.
            if (s.IndexOf("//Dordalio tracking code start") > -1)
            {
                return true;
            }
            return false;
        }
        catch (Exception err)
        {
            throw err;
        }
    }
    
}
