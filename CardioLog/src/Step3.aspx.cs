/*
 * Runs step 3 of a setup wizard, which points the adaptor component at a SharePoint configuration
 * database and template directory and stores these in the adaptor's Web.config. On first load,
 * getSettings fills the form from the adaptor record, then from its Web.config, then from
 * SharePoint lookups on the server. TestAdaptor connects to the configuration database and lists
 * the public web application URLs found there for the user to pick. SaveAdaptor or
 * ConfirmSave_Click then checks the template path, writes connection strings and app settings, and
 * stamps the adaptor record's test date. Values typed earlier travel between postbacks in view
 * state, notably the URL list from Web.config and the SQL password.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Data.Common;
using CardioLog.API;
using CardioLog.API.SystemSettings;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using System.Text;



public class Configuration_Step3 : System.Web.UI.Page
{
    private int stepId = 3;
    /// <summary>
    /// Stays empty until a save succeeds, then holds the script text gotoNextStep();.
    /// </summary>
    public string gotoNextStep = string.Empty;
    /// <summary>
    /// Returns the properties column of every objects row whose text contains m_ResponseUrls;
    /// GetPublicUrls reads these values as XML fragments.
    /// </summary>
    private const string SQL_PUBLIC_URLS = "select properties from objects where properties like '%m_ResponseUrls%'";
    /// <summary>
    /// Joins the selected public URLs into one includedWebApps value and splits that value back
    /// into URLs.
    /// </summary>
    private const char STAR_SEPARATOR = '*';
    private const char SEMICOLON_SEPARATOR = ';';
    private const char EQUAL_SEPARATOR = '=';

    protected HtmlGenericControl LblSuccess;
    protected HtmlGenericControl LblWarning;
    protected HtmlGenericControl LblError;
    protected Label LblAdaptorName;
    protected Label LblAdaptorDescription;
    protected Label LblAdaptorUrl;
    protected Label LblAdaptorDirectory;
    protected TextBox TxtSharePointConfigDBServer;
    protected RequiredFieldValidator rfvSharePointConfigDBServer;
    protected TextBox TxtSharePointConfigDBName;
    protected RequiredFieldValidator rfvSharePointConfigDBName;
    protected RadioButtonList RadioSharePointConfigDBServerAuthentication;
    protected TextBox TxtSharePointConfigDBSqlAccount;
    protected TextBox TxtSharePointConfigDBSqlPassword;
    protected PlaceHolder AdaptorFormFields;
    protected ListBox listboxSharePointPublicUrls;
    protected RequiredFieldValidator rfvPublicUrls;
    protected TextBox txtAdaptorSharePointServerName;
    protected RequiredFieldValidator rfvSharePointServerName;
    protected TextBox txtAdaptorTemplatesDir;
    protected PlaceHolder phAdaptorTemplatesDir;
    protected PlaceHolder phPublicUrls;
    protected HtmlInputButton btnSkip;
    protected HtmlInputButton btnTryAgain;
    protected Button btnNext;
    protected Button btnSaveNext;
    protected Button btnConfirmSave;
    protected HtmlForm Form1;

    /// <summary>
    /// Set by saveSettings with a trailing backslash added, then read by saveWebConfigSettings and
    /// getAdaptorTestUrl, so it is only valid after saveSettings has run in the same request.
    /// </summary>
    private string sharePointTemplatePath;
    /// <summary>
    /// Filled by getDBSettings with the adaptor-type management records; only element 0 is used.
    /// </summary>
    private CardioLog.API.SystemSettings.Management[] arrManag;

    #region "Load and Reload Page"

    protected void Page_Load(object sender, EventArgs e)
    {
        // The skip button is shown only once an earlier save has set the wizard's TreeConfigured
        // flag to 1.
        bool showSkipButton = GlobalSettings.Get("Wizard", "TreeConfigured") == "1";
        if (showSkipButton)
        {
            btnSkip.Style["display"] = "";
        }
        else
        {
            btnSkip.Style["display"] = "none";
        }
        displayStatusDiv("none");
        // A first request with reload=true in the query string goes straight back to the form
        // fields with the URL list hidden; postbacks load nothing, so the controls keep their
        // posted values.
        if(!this.IsPostBack && Request.Params["reload"] != null && Request.Params["reload"] == "true")
        {
            ReloadStep3ConfigureTree();
        }
        else
        {
            if (!this.IsPostBack)
                Step3ConfigureTree();           
        }
    }

    /// <summary>
    /// Hides all three status boxes, then shows the one named by statusDiv; any other value, such
    /// as "none", leaves all of them hidden.
    /// </summary>
    private void displayStatusDiv(string statusDiv)
    {
        //hide all div
        LblError.Style["display"] = "none"; ;
        LblWarning.Style["display"] = "none"; ;
        LblSuccess.Style["display"] = "none"; ;
        if (statusDiv == "error")
        {
            LblError.Style["display"] = "block";
        }
        else if (statusDiv == "warning")
        {
            LblWarning.Style["display"] = "block";
        }
        else if (statusDiv == "success")
        {
            LblSuccess.Style["display"] = "block";
        }
        else
        {
            LblError.Style["display"] = "none";
            LblWarning.Style["display"] = "none";
            LblSuccess.Style["display"] = "none";
        }
    }

    protected void Step3ConfigureTree()
    {
        getSettings();
        setRadioButtonsAuthentication();
    }

    private void ReloadStep3ConfigureTree()
    {
        phPublicUrls.Visible = false;
        AdaptorFormFields.Visible = true;
        getSettings();
        setRadioButtonsAuthentication();
    }

    /// <summary>
    /// Enables the SQL account and password boxes for "sql" and disables them for "win"; with
    /// neither selected the boxes keep their current state.
    /// </summary>
    private void setRadioButtonsAuthentication()
    {
        if (RadioSharePointConfigDBServerAuthentication.SelectedValue == "sql")
        {
            TxtSharePointConfigDBSqlAccount.Enabled = true;
            TxtSharePointConfigDBSqlPassword.Enabled = true;
        }
        else if (RadioSharePointConfigDBServerAuthentication.SelectedValue == "win")
        {
            TxtSharePointConfigDBSqlAccount.Enabled = false;
            TxtSharePointConfigDBSqlPassword.Enabled = false;
        }
    }

    protected void RadioSharePointConfigDBServerAuthentication_SelectedIndexChanged(object sender, EventArgs e)
    {
        switch (RadioSharePointConfigDBServerAuthentication.SelectedValue)
        {
            case "sql":
                TxtSharePointConfigDBSqlAccount.Enabled = true;
                TxtSharePointConfigDBSqlPassword.Enabled = true;
                break;

            case "win":
                TxtSharePointConfigDBSqlAccount.Enabled = false;
                TxtSharePointConfigDBSqlPassword.Enabled = false;
                break;
        }
    }

    #endregion

    #region "Private Functions"
    /// <summary>
    /// Runs every properties value from the configuration database through one XPath query and
    /// binds the resulting URLs to the list box, preselecting those already saved in Web.config.
    /// </summary>
    public void GetPublicUrls()
    {
        try
        {
            StringBuilder xmlDocument = new StringBuilder();
            // Each row holds a separate XML fragment, so the fragments are wrapped in a single
            // Root element to make one parseable document.
            xmlDocument.Append("<Root>");

            string connectionString = getConnectionString(TxtSharePointConfigDBName.Text, true);

            SqlConnection webConn = new SqlConnection(connectionString);
            DataSet dsXmlDoc = Util.ExecuteDataSet(webConn, CommandType.Text, Configuration_Step3.SQL_PUBLIC_URLS);

            foreach (DataRow dr in dsXmlDoc.Tables[0].Rows)
            {
                xmlDocument.Append(dr[0].ToString());
            }
            xmlDocument.Append("</Root>");
            // Picks the m_RequestUri fields of type Uri that sit under an m_ResponseUrls field,
            // wherever they occur in the fragments.
            string xPathUrl = "//fld[@name='m_ResponseUrls']//sFld[@type='Uri'][@name='m_RequestUri']";
            ArrayList urlList = Util.GetTextNodes(xmlDocument.ToString(), xPathUrl);
            listboxSharePointPublicUrls.DataSource = urlList;
            listboxSharePointPublicUrls.DataBind();

            foreach (ListItem item in listboxSharePointPublicUrls.Items)
            {
                // appSettingsPublicUrls holds the includedWebApps value split on '*', stored by
                // getWebConfigSettings, so an item is selected only when its text matches a saved
                // entry exactly.
                if (this.ViewState["appSettingsPublicUrls"] != null && Array.IndexOf((Array)this.ViewState["appSettingsPublicUrls"], item.Text) != -1)
                {
                    item.Selected = true;
                }

            }
            listboxSharePointPublicUrls.Focus();
        }
        catch (Exception exc)
        {
            throw exc;
        }
    }

    /// <summary>
    /// Builds a SqlClient connection string from the form, with the authentication type taken from
    /// the radio list. For sql with account sa, catalog Cfg and server db1 it gives
    /// Password=...;Persist Security Info=True;User ID=sa;Initial Catalog=Cfg;Data Source=db1. With
    /// neither option selected only the catalog and data source parts appear.
    /// </summary>
    private string getConnectionString(string dbName, bool isConfigDb)
    {
        StringBuilder connString = new StringBuilder();
        if (RadioSharePointConfigDBServerAuthentication.SelectedValue == "win")
        {
            connString.Append("Integrated Security=SSPI;Persist Security Info=False;");
        }
        if (RadioSharePointConfigDBServerAuthentication.SelectedValue == "sql")
        {
            // The password box is tried first, then the password stored in view state by
            // TestAdaptor.
            string pass = TxtSharePointConfigDBSqlPassword.Text != string.Empty ? TxtSharePointConfigDBSqlPassword.Text : this.ViewState["pass"].ToString();
            // an empty password field keeps the saved password, which the page does not send to the browser
            if (pass == string.Empty)
            {
                // Falls back to the Password entry of the configDB connection string in the
                // adaptor's Web.config.
                pass = new WebConfig(LblAdaptorDirectory.Text + "\\Web.config").GetConnectionStringValue("configDB", "Password");
            }
            DbConnectionStringBuilder.AppendKeyValuePair(connString, "Password", pass);
            connString.Append(";Persist Security Info=True;");
            DbConnectionStringBuilder.AppendKeyValuePair(connString, "User ID", TxtSharePointConfigDBSqlAccount.Text);
            connString.Append(";");
        }
        DbConnectionStringBuilder.AppendKeyValuePair(connString, "Initial Catalog", dbName);
        connString.Append(";");
        // Only the configuration database gets a real server; otherwise the text Data Source={1}
        // is written literally, matching the {0} that saveWebConfigSettings passes as the catalog
        // name for contentDB.
        if (isConfigDb)
        {
            DbConnectionStringBuilder.AppendKeyValuePair(connString, "Data Source", TxtSharePointConfigDBServer.Text);
        }
        else
        {
            connString.Append("Data Source={1}");
        }
        return connString.ToString();
    }
    #endregion

    #region "Button Events"
    /// <summary>
    /// Saves straight away when Web.config has no saved URL list or the selection matches it.
    /// Otherwise it registers a startup call to the client-side ConfirmSave() function and saves
    /// nothing yet.
    /// </summary>
    protected void SaveAdaptor(object sender, EventArgs e)
    {
        try
        {
            WebConfig webConfigObj = new WebConfig(LblAdaptorDirectory.Text + @"\Web.Config");
            Dictionary<string, string> appSettings = webConfigObj.GetAppSettings();
            // The comparison is of plain strings, so selecting the same URLs in another list order
            // counts as a change, and the trailing '*' from ConvertToString must also match.
            if (appSettings["includedWebApps"] != string.Empty && (appSettings["includedWebApps"] != ConvertToString(listboxSharePointPublicUrls)))
            {
                ClientScriptManager cs = this.Page.ClientScript;
                cs.RegisterStartupScript(this.GetType(), "ConfirmSave", "ConfirmSave()", true);
            }
            else
            {
                saveSettings("save");
                phPublicUrls.Visible = false;
                btnNext.Visible = false;
                gotoNextStep = "gotoNextStep();";
                GlobalSettings.Set("Wizard", "TreeConfigured", "1");
            }
        }
        catch (Exception exc)
        {
            displayStatusDiv("error");
            LblError.InnerHtml = exc.Message;
        }
    }

    /// <summary>
    /// Saves without comparing URL lists, then hides the URL list and next button and marks the
    /// wizard tree step as configured.
    /// </summary>
    protected void ConfirmSave_Click(object sender, EventArgs e)
    {
        try
        {
            saveSettings("save");
            phPublicUrls.Visible = false;
            btnNext.Visible = false;
            gotoNextStep = "gotoNextStep();";
            GlobalSettings.Set("Wizard", "TreeConfigured", "1");
        }
        catch (Exception exc)
        {
            displayStatusDiv("error");
            LblError.InnerHtml = exc.Message;
        }
    }
    #endregion

    #region "Get / Set"
    /// <summary>
    /// The order matters: getDBSettings must run first because it fills arrManag, whose Directory
    /// locates Web.config, and getSPRegistrySettings runs last so it only fills fields that are
    /// still empty.
    /// </summary>
    private void getSettings()
    {
        getDBSettings();
        getWebConfigSettings(arrManag[0].Directory + "\\Web.config");
        getSPRegistrySettings();
    }

    /// <summary>
    /// If no server name is known and the local machine is a SharePoint server, the machine name is
    /// used. With a server name but no database name, it reads that server's configuration
    /// connection string to fill the database server and name.
    /// </summary>
    private void getSPRegistrySettings()
    {
        if (txtAdaptorSharePointServerName.Text.Length == 0 && SharePoint.Is_MOSS_Or_WSS30_Server(System.Environment.MachineName))
        {
            txtAdaptorSharePointServerName.Text = System.Environment.MachineName;
        }
        if (TxtSharePointConfigDBName.Text.Length == 0 && txtAdaptorSharePointServerName.Text.Length > 0)
        {
            try
            {
                // Load Config Database
                string connStr = SharePoint.GetSharePointConnectionString(txtAdaptorSharePointServerName.Text);
                // Splitting on both '=' and ';' puts each value right after its key: Data
                // Source=db1;Initial Catalog=Cfg gives [Data Source, db1, Initial Catalog, Cfg],
                // so element i+1 is the value.
                string[] lstPropConn = connStr.Split(new Char[] { '=', ';' });
                for (int i = 0; i < lstPropConn.Length; i++)
                {
                    if (lstPropConn[i].ToLower() == "data source")
                    {
                        TxtSharePointConfigDBServer.Text = lstPropConn[i + 1];
                    }
                    if (lstPropConn[i].ToLower() == "initial catalog")
                    {
                        TxtSharePointConfigDBName.Text = lstPropConn[i + 1];
                    }
                }
            }
            catch
            {
            }
        }

    }

    private void getDBSettings()
    {
        arrManag = CardioLog.API.SystemSettings.Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.Adaptor);
        this.ViewState["id"] = arrManag[0].Id;
        LblAdaptorName.Text = arrManag[0].Name;
        // The description gets a trailing &nbsp text, without its semicolon.
        LblAdaptorDescription.Text = arrManag[0].Description + "&nbsp";
        LblAdaptorUrl.Text = arrManag[0].Url;
        LblAdaptorDirectory.Text = arrManag[0].Directory;

    }

    /// <summary>
    /// Loads the template path, server name, saved URL list, database settings and authentication
    /// choice from the adaptor's Web.config. A missing SharePointTemplatePath, includedWebApps or
    /// configDB key throws.
    /// </summary>
    private void getWebConfigSettings(string adaptorPath)
    {
        WebConfig webconfigObj = new WebConfig(adaptorPath);
        Dictionary<string, string> appSettings = webconfigObj.GetAppSettings();
        Dictionary<string, string> connStrSettings = webconfigObj.GetConnectionStrings();

        if (appSettings["SharePointTemplatePath"].Length > 0)
        {
            if (appSettings["SharePointTemplatePath"].StartsWith(@"\\"))
            {
                // Load SharePoint Template Path
                int start = appSettings["SharePointTemplatePath"].IndexOf(@"\", 2);
                txtAdaptorSharePointServerName.Text = appSettings["SharePointTemplatePath"].Substring(2, start - 2);
            }
            else
            {
                txtAdaptorSharePointServerName.Text = System.Environment.MachineName;
            }
            txtAdaptorTemplatesDir.Text = appSettings["SharePointTemplatePath"];

        }

        // Load SharePoint Web Applications
        this.ViewState.Add("appSettingsPublicUrls", appSettings["includedWebApps"].Split(Configuration_Step3.STAR_SEPARATOR));

        if (connStrSettings["configDB"].Length > 0)
        {
            // Load SharePoint Config Database
            DbConnectionStringBuilder connBuilder = new DbConnectionStringBuilder();
            connBuilder.ConnectionString = connStrSettings["configDB"];
            // The keys are copied into a case-insensitive dictionary so the lookups below match
            // whatever casing the builder reports; a string without Initial Catalog or Data Source
            // throws here.
            Dictionary<string, string> lstPropsConn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in connBuilder.Keys)
            {
                lstPropsConn[key] = connBuilder[key].ToString();
            }
            TxtSharePointConfigDBName.Text = lstPropsConn["Initial Catalog"];
            TxtSharePointConfigDBServer.Text = lstPropsConn["Data Source"];

            foreach (ListItem item in RadioSharePointConfigDBServerAuthentication.Items)
            {
                // Windows authentication is chosen only when Integrated Security is exactly SSPI;
                // any other value, such as True, selects sql. The SQL account is filled from User
                // ID, which must then be present, but the password is never written back to the
                // page.
                if (lstPropsConn.ContainsKey("Integrated Security") && lstPropsConn["Integrated Security"] == "SSPI")
                {
                    if (item.Value == "win")
                    {
                        item.Selected = true;
                    }
                    else
                    {
                        item.Selected = false;
                        TxtSharePointConfigDBSqlAccount.Text = string.Empty;
                        TxtSharePointConfigDBSqlPassword.Attributes.Add("value", string.Empty);
                    }
                }
                else if (item.Value == "sql")
                {
                    item.Selected = true;
                    TxtSharePointConfigDBSqlAccount.Text = lstPropsConn["User ID"];
                }
                else
                {
                    item.Selected = false;
                }
            }
        }
    }

	/// <summary>
	/// Fills the template directory only when the box is empty. It asks for the SharePoint 2007
	/// template path first, then for the WSS 3.0 path, and shows the manual entry field and throws
	/// if both fail.
	/// </summary>
	private void setSharePointTemplatePath(string machineName)
	{
		if (txtAdaptorTemplatesDir.Text.Length == 0)
		{
			string path = string.Empty;
			bool valid2007Path = false;
			try
			{
				// SharePoint 2007 Template Path
				path = SharePoint.GetSharePoint2007TemplatePath(machineName);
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
					// WSS 3.0 Template Path
					path = SharePoint.GetWSSTemplatePath(machineName);
				}
				catch
				{
					phAdaptorTemplatesDir.Visible = true;
					throw new System.Exception("Cannot retrieve the SharePoint 'TEMPLATE' directory path for machine '" + machineName + "'.");
				}
			}
			// Turns the local path into an administrative share on that machine: C:\Program
			// Files\...\12\TEMPLATE on srv01 becomes \\srv01\C$\Program Files\...\12\TEMPLATE.
			path = @"\\" + machineName + @"\" + path.Replace(@":\", @"$\");
			txtAdaptorTemplatesDir.Text = path;
		}
	}

    /// <summary>
    /// Checks the template path before anything is written, so a bad path stops the save with
    /// Web.config and the adaptor record left unchanged.
    /// </summary>
    private void saveSettings(string mode)
    {
        try
        {
            setSharePointTemplatePath(txtAdaptorSharePointServerName.Text);
            sharePointTemplatePath = txtAdaptorTemplatesDir.Text.Trim();
            // A backslash is added first so that a path ending in \12\TEMPLATE still passes the
            // case-insensitive check for \12\template\.
            if (!sharePointTemplatePath.EndsWith(@"\"))
            {
                sharePointTemplatePath += @"\";
            }
            if (sharePointTemplatePath.ToLower().IndexOf(@"\12\template\") == -1)
            {
                phAdaptorTemplatesDir.Visible = true;
                throw new System.Exception(@"The SharePoint 'Template' directory path must end with '\12\TEMPLATE\'. Please specify the full path.");
            }
            // The check uses the text box value as entered, not the trimmed copy with the
            // backslash added.
            if (!System.IO.Directory.Exists(txtAdaptorTemplatesDir.Text))
            {
                phAdaptorTemplatesDir.Visible = true;
                throw new System.Exception("Directory does not exists: " + txtAdaptorTemplatesDir.Text + ". Please specify the full path.");
            }

            // Only "save" writes to Web.config and the database and hides the skip button; any
            // other mode just shows the success message.
            if (mode == "save")
            {
                saveWebConfigSettings();
                saveDbSettings();
                displayStatusDiv("success");
                LblSuccess.InnerHtml = "The portal structure settings were saved successfully!";
                btnSkip.Style["display"] = "none";
            }
            else
            {
                displayStatusDiv("success");
                LblSuccess.InnerHtml = "The portal structure settings were saved successfully!";
            }
            AdaptorFormFields.Visible = false;
        }
        catch (System.Exception exc)
        {
            throw exc;
        }
    }

    /// <summary>
    /// Writes two connection strings and two app settings to the adaptor's Web.config in one Modify
    /// call: configDB for the named database and contentDB with the literal {0} and {1} markers.
    /// </summary>
    private void saveWebConfigSettings()
    {
        try
        {
            WebConfig webconfigObj = new WebConfig(LblAdaptorDirectory.Text + "\\Web.Config");

            // Config Connection Strings
            Dictionary<string, string> conn = new Dictionary<string, string>();
            conn.Add("configDB", getConnectionString(TxtSharePointConfigDBName.Text, true));
            conn.Add("contentDB", getConnectionString("{0}", false));

            // Config App Settings
            Dictionary<string, string> appSettings = new Dictionary<string, string>();
            appSettings.Add("includedWebApps", ConvertToString(listboxSharePointPublicUrls));
            appSettings.Add("SharePointTemplatePath", sharePointTemplatePath);
            webconfigObj.Modify(conn, appSettings);
        }
        catch (Exception exc)
        {
            throw exc;
        }
    }

    /// <summary>
    /// Reloads the first adaptor record by its Id and sets its TestDate to the current local time;
    /// no other field is changed here.
    /// </summary>
    private void saveDbSettings()
    {
        try
        {
            //Info in Database
            CardioLog.API.SystemSettings.Management[] managArr = CardioLog.API.SystemSettings.Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.Adaptor);
            CardioLog.API.SystemSettings.Management manag = new CardioLog.API.SystemSettings.Management(managArr[0].Id);
            manag.TestDate = DateTime.Now;
            manag.Update();
        }
        catch (Exception exc)
        {
            throw exc;
        }
    }

    /// <summary>
    /// Lists the public URLs from the configuration database and switches the page from the
    /// connection form to the URL list with the save-and-next button.
    /// </summary>
    protected void TestAdaptor(object sender, EventArgs e)
    {
        try
        {
            // The password typed now is kept in view state so getConnectionString can still use it
            // on the later save postback, when the password box may come back empty.
            this.ViewState.Add("pass", TxtSharePointConfigDBSqlPassword.Text);
            GetPublicUrls();
            AdaptorFormFields.Visible = false;
            phPublicUrls.Visible = true;
            btnNext.Visible = false;
            btnSaveNext.Visible = true;
        }
        catch (System.Exception exc)
        {
            // On failure the form stays visible, so the SQL box enablement is applied again to
            // match the selected authentication before the error is shown.
            setRadioButtonsAuthentication();
            displayStatusDiv("error");
            LblError.InnerHtml = exc.Message;
        }
    }

    /// <summary>
    /// Builds a test page URL that carries every form setting, including the SQL password from view
    /// state, as URL-encoded query parameters.
    /// </summary>
    private string getAdaptorTestUrl()
    {
        StringBuilder strUrl = new StringBuilder();
        strUrl.Append("&adaptorurl=" + Server.UrlEncode(LblAdaptorUrl.Text) +
        "&adaptordir=" + Server.UrlEncode(LblAdaptorDirectory.Text) +
        "&dbserver=" + Server.UrlEncode(TxtSharePointConfigDBServer.Text) +
        "&dbname=" + Server.UrlEncode(TxtSharePointConfigDBName.Text) +
        "&dbserverauth=" + Server.UrlEncode(RadioSharePointConfigDBServerAuthentication.SelectedValue) +
        "&sqlaccount=" + Server.UrlEncode(TxtSharePointConfigDBSqlAccount.Text) +
        "&sqlpass=" + Server.UrlEncode(this.ViewState["pass"].ToString()) +
        "&sptemplatedir=" + Server.UrlEncode(sharePointTemplatePath) +
        "&publicurls=" + Server.UrlEncode(ConvertToString(listboxSharePointPublicUrls)));

        string apiUrl = string.Empty;
        CardioLog.API.SystemSettings.Management[] managArr = CardioLog.API.SystemSettings.Management.Get(CardioLog.API.SystemSettings.Management.ComponentType.API);
        foreach (CardioLog.API.SystemSettings.Management manag in managArr)
        {
            // The base URL comes from the first API component named DalteRel; if none exists the
            // result is just the relative /Monitor/Test path.
            if (manag.Name == "DalteRel")
            {
                apiUrl = manag.Url;
                break;
            }
        }
        return apiUrl + "/Monitor/Test/TestSP2007Adaptor.aspx?mode=test" + strUrl.ToString();
    }

    private string ConvertToString(ListBox list)
    {
        StringBuilder bufferWebApps = new StringBuilder();
        foreach (ListItem item in list.Items)
        {
            if (item.Selected)
            {
                bufferWebApps.Append(item.Text + STAR_SEPARATOR);
            }
        }
        return bufferWebApps.ToString();
    }
    #endregion

}
