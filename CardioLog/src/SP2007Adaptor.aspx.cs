/*
 * Configures the SharePoint 2007 adaptor. On first load the form is prefilled from the adaptor's
 * Management record, its Web.config and the SharePoint server's own connection settings, and
 * GetPublicUrls lists web application URLs from the SharePoint configuration database. Save and
 * Test both run saveSettings, which settles the template path, sends every setting to a remote
 * test page and reads back XML warnings, errors and successes; only an error-free Save writes
 * Web.config and the record's test date. View state carries "id" and "appSettingsPublicUrls"
 * across postbacks, and saveSettings must set sharePointTemplatePath before getTestUrl or
 * saveWebConfigSettings read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Data.Common;
using System.Net;
using System.IO;
using System.Xml;
using System.Text;
using CardioLog.API;
using CardioLog.API.SystemSettings;
using System.Web.SessionState;

public partial class Management_Adaptors_SP2007Adaptor : System.Web.UI.Page,IRequiresSessionState
{
    #region Properties
    /// <summary>
    /// Returns the properties column of each objects row that mentions m_ResponseUrls.
    /// GetPublicUrls wraps all the rows in one Root element so they parse as a single XML document.
    /// </summary>
    private const string SQL_PUBLIC_URLS = "select properties from objects where properties like '%m_ResponseUrls%'";
    /// <summary>
    /// Separates URLs in the includedWebApps setting and in the publicurls parameter.
    /// </summary>
    private const char STAR_SEPARATOR = '*';
    private const char SEMICOLON_SEPARATOR = ';';
    private const char EQUAL_SEPARATOR = '=';
    #endregion

    #region Page Load
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Page.IsPostBack)
        {
            this.LblError.Text = string.Empty;
            this.LblSuccess.Text = string.Empty;
            this.LblWarning.Text = string.Empty;

            TxtSharePointConfigDBSqlPassword.Attributes.Add("value", TxtSharePointConfigDBSqlPassword.Text);
            // an empty password field keeps the saved password, which the page does not send to the browser
            if (TxtSharePointConfigDBSqlPassword.Text == string.Empty)
            {
                // The adaptor directory comes from the label filled on first load, whose text
                // survives postbacks in view state.
                TxtSharePointConfigDBSqlPassword.Text = new WebConfig(LblAdaptorDirectory.Text + "\\Web.config").GetConnectionStringValue("configDB", "Password");
            }
        }
        else
        {
            this.getSettings();
        }
        // Runs on every request so the SQL account fields follow the selected authentication; a
        // value other than sql or win leaves them as they are.
        this.setRadioButtonsAuthentication();
    }

    private void setRadioButtonsAuthentication()
    {
        
        if (this.RadioSharePointConfigDBServerAuthentication.SelectedValue == "sql")
        {
            this.TxtSharePointConfigDBSqlAccount.Enabled = true;
            this.TxtSharePointConfigDBSqlPassword.Enabled = true;
        }
        else if (this.RadioSharePointConfigDBServerAuthentication.SelectedValue == "win")
        {
            this.TxtSharePointConfigDBSqlAccount.Enabled = false;
            this.TxtSharePointConfigDBSqlPassword.Enabled = false;
        }
    }
    #endregion

    #region GetPublicUrls
    /// <summary>
    /// Get the list of public URLs from the SQL database
    /// </summary>
    public void GetPublicUrls(Object sender, EventArgs e)
    {
        try
        {
            StringBuilder sbXml = new StringBuilder();
            sbXml.Append("<Root>");

            // Uses the server, database and credentials currently in the form, not the ones saved
            // in Web.config.
            string connString = getConnectionString(TxtSharePointConfigDBName.Text);
            SqlConnection connection = new SqlConnection(connString);

            DataSet ds = Util.ExecuteDataSet(connection, CommandType.Text, SQL_PUBLIC_URLS);


            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // Each row's text is appended unchanged, so it must be well-formed XML for the
                // XPath query below to parse.
                sbXml.Append(dr[0].ToString());
            }
            sbXml.Append("</Root>");
            string xPathUrl = "//fld[@name='m_ResponseUrls']//sFld[@type='Uri'][@name='m_RequestUri']";
            ArrayList urlList = Util.GetTextNodes(sbXml.ToString(), xPathUrl);
            this.listboxSharePointPublicUrls.DataSource = urlList;
            this.listboxSharePointPublicUrls.DataBind();
            foreach (ListItem l in this.listboxSharePointPublicUrls.Items)
            {
                // Preselects URLs already saved in Web.config, which getWebConfigSettings stored
                // in view state on first load; matching is by exact text.
                if (Array.IndexOf((string[])ViewState["appSettingsPublicUrls"], l.Text) != -1)
                    l.Selected = true;
            }
            this.listboxSharePointPublicUrls.Focus();
        }
        catch (Exception ex)
        {
            this.LblError.Text = ex.Message;
        }
    }

    /// <summary>
    /// Builds a SqlClient connection string from the form. With Windows authentication, database
    /// Cfg and server Srv1 it returns Integrated Security=SSPI;Persist Security Info=False;Initial
    /// Catalog=Cfg;Data Source=Srv1. With sql it starts with Password, Persist Security Info=True
    /// and User ID instead. AppendKeyValuePair quotes values that contain separators, so a ';' in a
    /// password does not split the string.
    /// </summary>
    private string getConnectionString(string dbName)
    {
        StringBuilder conn = new StringBuilder();
        
        if (RadioSharePointConfigDBServerAuthentication.SelectedValue == "win")
        {
            conn.Append("Integrated Security=SSPI;Persist Security Info=False;");
        }
        if (RadioSharePointConfigDBServerAuthentication.SelectedValue == "sql")
        {
            DbConnectionStringBuilder.AppendKeyValuePair(conn, "Password", TxtSharePointConfigDBSqlPassword.Text);
            conn.Append(";Persist Security Info=True;");
            DbConnectionStringBuilder.AppendKeyValuePair(conn, "User ID", TxtSharePointConfigDBSqlAccount.Text);
            conn.Append(";");
        }
        DbConnectionStringBuilder.AppendKeyValuePair(conn, "Initial Catalog", dbName);
        conn.Append(";");
        DbConnectionStringBuilder.AppendKeyValuePair(conn, "Data Source", TxtSharePointConfigDBServer.Text);
        return conn.ToString();

    }

    #endregion
    
    #region SaveAdaptor
    /// <summary>
    /// Save and Test share saveSettings; the mode only decides whether a clean result is written or
    /// its success messages are shown.
    /// </summary>
    protected void SaveAdaptor(Object sender, EventArgs e)
    {
        try
        {
            this.saveSettings("save");
        }
        catch (Exception ew)
        {
            LblError.Text = ew.Message;
        }
    }

    #endregion

    #region TestAdaptor
    protected void TestAdaptor(Object sender, EventArgs e)
    {
        try
        {
            this.saveSettings("test");
        }
        catch (Exception ew)
        {
            LblError.Text = ew.Message;
        }
    }
    #endregion

    #region Private function:getSettings,getDBSettings,setSharePointTemplatePath , getWebConfigSettings,getSqlServerName,getSharePointIISServerName,saveWebConfigSettings,saveDbSettings,getTestUrl
    // get all setting
    private void getSettings()
    {
        // Order matters here. getDBSettings sets arrManag, whose directory getWebConfigSettings
        // reads, and the registry lookup only fills fields that are still empty, so Web.config
        // values take precedence.
        this.getDBSettings();
        this.getWebConfigSettings(this.arrManag[0].Directory + "\\Web.config");
        this.getSPRegistrySettings();
    }
    // get the settings from registry
    private void getSPRegistrySettings()
    {
        // Falls back to the local machine when no server name came from Web.config and this
        // machine is itself a SharePoint server.
        if (this.txtSharePointServerName.Text.Length == 0 && SharePoint.Is_MOSS_Or_WSS30_Server(Environment.MachineName))
        {
            this.txtSharePointServerName.Text = Environment.MachineName;
        }
        if (this.TxtSharePointConfigDBName.Text.Length == 0 && this.txtSharePointServerName.Text.Length > 0)
        {
            try
            {
                string connStr = SharePoint.GetSharePointConnectionString(this.txtSharePointServerName.Text);
                // Splitting on both '=' and ';' makes keys and values alternate: Data
                // Source=S1;Initial Catalog=C1 gives Data Source, S1, Initial Catalog, C1, so each
                // value sits at i + 1. Any failure leaves the fields empty.
                string[] conn = connStr.Split('=', ';');
                for (int i = 0; i < conn.Length; i++)
                {
                    if (conn[i].ToLower() == "data source")
                    {
                        this.TxtSharePointConfigDBServer.Text = conn[i + 1];
                    }
                    if (conn[i].ToLower() == "initial catalog")
                    {
                        this.TxtSharePointConfigDBName.Text = conn[i + 1];
                    }
                }
            }
            catch { }
        }
    }

    // get the adaptor's attributes from the CardioLog_Management DB

    private Management[] arrManag;
    private void getDBSettings()
    {
        // Only the first SP2007Adaptor record is used. Its Id goes into view state so
        // saveDbSettings can find it on a later postback.
        arrManag = Management.Get(Management.ComponentType.SP2007Adaptor);
        ViewState.Add("id", arrManag[0].Id);
        this.LblAdaptorName.Text = arrManag[0].Name;
        this.LblAdaptorDescription.Text = arrManag[0].Description + "&nbsp";
        this.LblAdaptorUrl.Text = arrManag[0].Url;
        this.LblAdaptorDirectory.Text = arrManag[0].Directory;
    }

    // read config from web.config
    private void getWebConfigSettings(string adaptorPath)
    {
        WebConfig config = new WebConfig(adaptorPath);

        Dictionary<string, string> appSettings = config.GetAppSettings();
        Dictionary<string, string> conns = config.GetConnectionStrings();
        int indexOfworkgroup;

        // default values in SP template's path textbox
        if (appSettings["SharePointTemplatePath"].Length > 0)
        {
            // For a UNC path, the server is the text between the leading \\ and the next \. For
            // \\web1\c$\... IndexOf finds that \ at 6, and Substring(2, 4) gives web1. A local
            // path means this machine.
            if (appSettings["SharePointTemplatePath"].StartsWith(@"\\"))
            {
                indexOfworkgroup = appSettings["SharePointTemplatePath"].IndexOf(@"\" , 2);
                this.txtSharePointServerName.Text = appSettings["SharePointTemplatePath"].Substring(2, indexOfworkgroup - 2);
            }
            else
            {
                this.txtSharePointServerName.Text = Environment.MachineName;
            }
            this.txtTemplatesDir.Text = appSettings["SharePointTemplatePath"];
        }
        // get public URL list from web.config
        ViewState.Add("appSettingsPublicUrls", appSettings["includedWebApps"].Split(STAR_SEPARATOR));

        if (conns["configDB"].Length > 0)
        {
            DbConnectionStringBuilder strConns = new DbConnectionStringBuilder();
            strConns.ConnectionString = conns["configDB"];
            // The parsed keys are copied into a case-insensitive dictionary, so the lookups below
            // match whatever case the builder reports them in.
            Dictionary<string, string> arrConns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string str in strConns.Keys)
            {
                arrConns.Add(str, strConns[str].ToString());
            }
            this.TxtSharePointConfigDBName.Text = arrConns["Initial Catalog"];
            this.TxtSharePointConfigDBServer.Text = arrConns["Data Source"];
            foreach (ListItem l in this.RadioSharePointConfigDBServerAuthentication.Items)
            {
                // Windows authentication is selected only when Integrated Security is exactly
                // SSPI. Any other value, or no value, selects sql and needs a User ID key.
                if (arrConns.ContainsKey("Integrated Security") && arrConns["Integrated Security"] == "SSPI")
                {
                    if (l.Value == "win")
                    {
                        l.Selected = true;
                    }
                    else
                    {
                        l.Selected = false;

                        // Clears the SQL account and the password value so Windows mode shows no
                        // stale credentials.
                        TxtSharePointConfigDBSqlAccount.Text = string.Empty;
                        TxtSharePointConfigDBSqlPassword.Attributes.Add("value", string.Empty);
                    }
                }
                else
                {
                    if (l.Value == "sql")
                    {
                        l.Selected = true;
                        TxtSharePointConfigDBSqlAccount.Text = arrConns["User ID"];
                    }
                    else
                    {
                        l.Selected = false;
                    }
                }
            }
        }
    }

    // if the user doesn't select a SP templates path
    private void setSharePointTemplatePath(string machineName)
    {
        // Only fills an empty templates box. It tries the SharePoint 2007 path, then the WSS path,
        // and if both fail it shows the path field and throws. The local path becomes an
        // administrative share, so C:\x\12\TEMPLATE on host h1 turns into \\h1\C$\x\12\TEMPLATE.
        if (this.txtTemplatesDir.Text.Length == 0)
        {
            string templatePath = string.Empty;
            bool valid2007Path = false;
            try
            {
                templatePath = SharePoint.GetSharePoint2007TemplatePath(machineName);
                valid2007Path = true;
            }
            catch
            {
                valid2007Path = false;
            }
            if (!valid2007Path)
            {
                try
                {
                    templatePath = SharePoint.GetWSSTemplatePath(machineName);
                }
                catch
                {
                    this.phTemplatesDir.Visible = true;
                    throw new Exception("Cannot retrieve the SharePoint 'TEMPLATE' directory path for machine '" + machineName + "'. Please fill out the path.");
                }
            }
            templatePath = @"\\" + machineName + @"\" + templatePath.Replace(@":\" , @"$\");
            this.txtTemplatesDir.Text = templatePath;
        }
    }

    // save the settings in the Web.config and CardioLog_Management.dbo.Management table
    private string sharePointTemplatePath;
    // mode = "save" or "test"
    private void saveSettings(string mode)
    {
        try
        {
            // May fill txtTemplatesDir first, so the checks below see the computed path.
            this.setSharePointTemplatePath(txtSharePointServerName.Text);

            // the templates path must end with \12\template\
            this.sharePointTemplatePath = txtTemplatesDir.Text.Trim();
            // The normalized copy gets a trailing backslash and must contain \12\template\ in any
            // letter case. IndexOf accepts it anywhere in the path, not only at the end.
            if (!sharePointTemplatePath.EndsWith(@"\"))
                sharePointTemplatePath += @"\";
            if (sharePointTemplatePath.ToLower().IndexOf(@"\12\template\") == -1)
            {
                this.phTemplatesDir.Visible = true;
                throw new Exception(@"The SharePoint 'Template' directory path must end with '\12\TEMPLATE\'");
            }

            // The existence check uses the textbox text as typed, not the normalized copy.
            if (!System.IO.Directory.Exists(txtTemplatesDir.Text))
            {
                phTemplatesDir.Visible = true;
                throw new Exception("Directory does not exists: " + txtTemplatesDir.Text);
            }
            // The request runs under the current security context, and the settings travel in the
            // query string built by getTestUrl.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(getTestUrl());

            request.Credentials = CredentialCache.DefaultCredentials;
            request.Accept = "text/xml";
            XmlDocument document = new XmlDocument();
            
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                // Get the XML sent by the service
                using (Stream responseStream = response.GetResponseStream())
                {
                    XmlTextReader reader = new XmlTextReader(responseStream);
                    // A null resolver stops the reader from fetching external resources, such as a
                    // DTD, while it loads the response.
                    reader.XmlResolver = null;
                    document.Load(reader);
                }
            }
            // get warning messages
            if (document.SelectSingleNode("//warnings") != null)
            {
                StringBuilder strBuilderWarning = new StringBuilder();
                XmlNodeList warnings = document.SelectNodes("//warnings");
                foreach (XmlNode xmlNode in warnings)
                {
                    strBuilderWarning.Append("<div>Note: " + xmlNode.InnerText + "</div>");
                }
                this.LblWarning.Text = strBuilderWarning.ToString();
            }
            // get error messages
            if (document.SelectSingleNode("//error") != null)
            {
                StringBuilder strBuilderError = new StringBuilder();
                XmlNodeList error = document.SelectNodes("//error");
                foreach (XmlNode xmlNode in error)
                {
                    strBuilderError.Append("<div>" + xmlNode.InnerText + "</div>");
                }
                this.LblError.Text = strBuilderError.ToString();
            }
            // no error
            else
            {
                if (mode == "save")
                {
                    // Web.config is written before the Management record, so a failure in
                    // saveDbSettings leaves the new Web.config in place.
                    this.saveWebConfigSettings();
                    this.saveDbSettings();
                    this.LblSuccess.Text = "The adaptor's settings were saved successfully";
                }
                else
                {
                    StringBuilder strBuilderSuccess = new StringBuilder();
                    XmlNodeList success = document.SelectNodes("//successes");
                    foreach (XmlNode xmlNode in success)
                    {
                        strBuilderSuccess.Append("<div>" + xmlNode.InnerText + "</div>");
                    }
                    this.LblSuccess.Text = strBuilderSuccess.ToString();
                }
                this.FormFields.Visible = false;

            }
        }
        catch (Exception ex)
        {
            // Rethrown to SaveAdaptor or TestAdaptor, which put the message in LblError.
            throw ex;
        }
    }
    private void saveWebConfigSettings()
    {
        try
        {
            
            // Edits the adaptor's own Web.config, calling Backup before Modify writes the
            // connection strings and app settings.
            WebConfig config = new WebConfig(LblAdaptorDirectory.Text + "\\Web.Config");
            // backup
            config.Backup();
            // modify
            Dictionary<string, string> connectionStrings = new Dictionary<string, string>();
            connectionStrings.Add("configDB", getConnectionString(TxtSharePointConfigDBName.Text));
            // contentDB reuses the same server and credentials with the literal {0} as its
            // catalog, a composite-format placeholder rather than a real database name.
            connectionStrings.Add("contentDB", getConnectionString("{0}"));
            Dictionary<string, string> appSettings = new Dictionary<string, string>();
            // Stores the selected URLs star-separated, the same form getWebConfigSettings splits
            // on load.
            appSettings.Add("includedWebApps", ConvertToString(this.listboxSharePointPublicUrls));
            appSettings.Add("SharePointTemplatePath", this.sharePointTemplatePath);
            config.Modify(connectionStrings, appSettings);
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    private void saveDbSettings()
    {
        try
        {
            // Rebuilds the record from the id kept in view state and only stamps its test date.
            Management manag = new Management((int)ViewState["id"]);
            manag.TestDate = DateTime.Now;
            manag.Update();
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
    /// <summary>
    /// Builds the test page URL on the DalteRel API's base URL, with every form setting as a
    /// URL-encoded parameter; the password goes through Crypto.Encrypt first. Each parameter starts
    /// with &amp;, which follows mode=test.
    /// </summary>
    private string getTestUrl()
    {
        StringBuilder parameters = new StringBuilder();
        parameters.Append(
                "&adaptorurl=" + Server.UrlEncode(this.LblAdaptorUrl.Text) +
                "&adaptordir=" + Server.UrlEncode(this.LblAdaptorDirectory.Text) +
                "&dbserver=" + Server.UrlEncode(this.TxtSharePointConfigDBServer.Text) +
                "&dbname=" + Server.UrlEncode(this.TxtSharePointConfigDBName.Text) +
                "&dbserverauth=" + Server.UrlEncode(this.RadioSharePointConfigDBServerAuthentication.SelectedValue) +
                "&sqlaccount=" + Server.UrlEncode(TxtSharePointConfigDBSqlAccount.Text) +
                "&sqlpass=" + Server.UrlEncode(Crypto.Encrypt(TxtSharePointConfigDBSqlPassword.Text)) +
                "&sptemplatedir=" + Server.UrlEncode(this.sharePointTemplatePath) +
                "&publicurls=" + Server.UrlEncode(ConvertToString(this.listboxSharePointPublicUrls))
            );
        string dalteRelUrl = string.Empty;
        Management[] apis = Management.Get(Management.ComponentType.API);
        foreach (Management m in apis)
        {
            // If no API record has this name, the base stays empty and the URL is relative, which
            // WebRequest.Create rejects with UriFormatException.
            if (m.Name == "DalteRel")
            {
                dalteRelUrl = m.Url;
                break;
            }
        }
        return dalteRelUrl + "/Monitor/Test/TestSP2007Adaptor.aspx?mode=test" + parameters.ToString();
    }
    #endregion

    #region Private Convert to String 
    /// <summary>
    /// Appends a star after each selected item: selecting a and b gives a*b*, and selecting none
    /// gives an empty string. Splitting a*b* on load yields a, b and an empty entry that matches no
    /// list item.
    /// </summary>
    private string ConvertToString(ListBox list)
    {
        StringBuilder parameters = new StringBuilder();
        foreach (ListItem l in list.Items)
        {
            if (l.Selected)
            {
                parameters.Append(l.Text + STAR_SEPARATOR);
            }
        }
        return parameters.ToString();
    }
    #endregion
}
