/*
 * Checks the setup around the SP2007 adaptor and writes the outcome as an XML test report.
 * Page_Load fills the fields from stored settings and request parameters, then looks up the
 * account the scheduling service runs under. In test mode it also checks the SP2007Tree
 * authentication setting and the adaptor's web.config impersonation, and treats each failure as
 * fatal. Only when nothing fatal was found does testAdaptor call the adaptor with the forwarded
 * parameters. Every step appends ready-made XML fragments to the error, warning or success
 * builders, which Page_Load wraps into one <test> document at the end.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Net;
using System.IO;
using System.Security.Principal;
using System.Xml;
using System.Text;

using CardioLog.API;
using SystemSettings = CardioLog.API.SystemSettings;

public partial class Monitor_Test_TestSP2007Adaptor : System.Web.UI.Page
{
    /// <summary>
    /// Page_Load sets these fields before testAdaptor reads them to build the adaptor's query
    /// string.
    /// </summary>
    string adaptorUrl;
    string adaptorDir;
    string dbServer;
    string dbName;
    string dbServerAuth;
    string sqlAccount;
    string sqlPass;
    string spTemplateDir;
    string publicUrls;
    /// <summary>
    /// Each builder collects finished XML elements; the output step wraps each non-empty builder in
    /// its own section.
    /// </summary>
    StringBuilder textError = new StringBuilder();
    StringBuilder textWarning = new StringBuilder();
    StringBuilder textSuccess = new StringBuilder();
    string responseText;

    protected void Page_Load(object sender, EventArgs e)
    {       
        Response.ContentType = "text/xml";
        // Any failed prerequisite sets this flag. It suppresses the live adaptor call but not the
        // XML output.
        bool fatalError = false;
        string serviceAccountName = string.Empty;

        //Get input parameters
        this.adaptorUrl = SystemSettings.Management.Get(SystemSettings.Management.ComponentType.SP2007Adaptor)[0].Url;   // the installed adaptor, whose url the callers pass as adaptorurl
        // adaptordir is used only here to locate the adaptor's web.config and is not forwarded to
        // the adaptor.
        this.adaptorDir = Server.UrlDecode(Request.Params["adaptordir"]);
        this.dbServer = Server.UrlDecode(Request.Params["dbserver"]);
        this.dbName = Server.UrlDecode(Request.Params["dbname"]);
        this.dbServerAuth = Server.UrlDecode(Request.Params["dbserverauth"]);
        this.sqlAccount = Server.UrlDecode(Request.Params["sqlaccount"]);
        this.sqlPass = Server.UrlDecode(Request.Params["sqlpass"]);
        this.spTemplateDir = Server.UrlDecode(Request.Params["sptemplatedir"]);
        this.publicUrls = Server.UrlDecode(Request.Params["publicurls"]);

        // This is the identity of the current request. It is compared below with the service's
        // account, because the live test runs under it.
        string webServerAccountName = WindowsIdentity.GetCurrent().Name;
        try {
            // If the service's start account cannot be read, the error is fatal and
            // serviceAccountName stays empty.
            serviceAccountName = SystemSettings.WinService.GetServiceStartName(Util.GetSchedulingServiceName());
        } catch {
            this.textError.Append("<error><![CDATA[Cannot open service '" + Util.GetSchedulingServiceName() + "'.]]></error>");
            fatalError = true;
        }

        //Check web.config file
        SystemSettings.WebConfig cardioWebConfig = new SystemSettings.WebConfig(adaptorDir + "\\web.config");

        //Check that SP2007Tree virtual directory has the right authentication setttings
        string siteName = GlobalSettings.Get("CardioLog", "Web Site Name");
        // Reads the SP2007Tree virtual directory on localhost under the site name stored in global
        // settings.
        SystemSettings.VirtualDirectory tree = new SystemSettings.VirtualDirectory("localhost", siteName, "SP2007Tree");
        // mode is required: without it the lookup returns null and ToString throws before any
        // output. Any value other than "test" skips these checks.
        if (Request.Params["mode"].ToString() == "test") {
            // Any value other than 4 is reported with the authentication message below.
            if (tree.AuthFlag != 4) {
                this.textError.Append("<error><![CDATA[The authentication method for the SP2007Tree web site should be 'Integrated Windows authentication'.]]></error>");
                fatalError = true;
            }
            if (!cardioWebConfig.IsIdentityImpersonated) {
                this.textError.Append("<error><![CDATA[Identity impersonation for the SP2007Tree web application should be set to 'true'.]]></error>");
                fatalError = true;
            }
            // The warning is given only when the prerequisites passed but the two accounts differ,
            // since a success may then not hold for the service.
            if (!fatalError && serviceAccountName != webServerAccountName) {
                this.textWarning.Append("<warning><![CDATA[The adaptor was tested under the '" + webServerAccountName + "' identity, while the '" + Util.GetSchedulingServiceName()
                        + "' service runs with '" + serviceAccountName + "']]></warning>.");
            }
        }

        // After a fatal error the live call is skipped, so the report lists only the setup
        // problems.
        if (!fatalError) {
            this.testAdaptor();
        }
        //Output xml
        StringBuilder xml = new StringBuilder();
        xml.Append("<test>");
        // Empty sections are omitted; a clean run yields
        // <test><successes><success>…</success></successes></test>.
        if (this.textError.ToString().Length > 0) {
            xml.Append("<errors>" + this.textError.ToString() + "</errors>");
        }
        if (this.textWarning.ToString().Length > 0) {
            xml.Append("<warnings>" + this.textWarning.ToString() + "</warnings>");
        }
        if (this.textSuccess.ToString().Length > 0) {
            xml.Append("<successes>" + this.textSuccess.ToString() + "</successes>");
        }
        xml.Append("</test>");
        Response.Write(xml.ToString());
    }

    private void testAdaptor() {
        StringBuilder url = new StringBuilder();
        // mode=test is fixed, and each forwarded value is URL-encoded again for the query string.
        url.Append(this.adaptorUrl + "?mode=test&dbserver=" +
                                            Server.UrlEncode(this.dbServer) +
                                            "&dbname=" +
                                            Server.UrlEncode(this.dbName) +
                                            "&dbserverauth=" +
                                            Server.UrlEncode(this.dbServerAuth) +
                                            "&sqlaccount=" +
                                            Server.UrlEncode(this.sqlAccount) +
                                            "&sqlpass=" +
                                            Server.UrlEncode(this.sqlPass) +
                                            "&sptemplatedir=" +
                                            Server.UrlEncode(this.spTemplateDir) +
                                            "&publicurls=" +
                                            Server.UrlEncode(this.publicUrls));

        //Create the HTTP request object.
        HttpWebRequest requestObj = (HttpWebRequest)WebRequest.Create(url.ToString());
        // DefaultCredentials sends the current security context, so the adaptor runs under the
        // identity named in the warning above.
        requestObj.Credentials = System.Net.CredentialCache.DefaultCredentials;
        requestObj.Accept = "text/xml";

        // Create an instance of a XmlDocument class 
        System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
        // Network or HTTP failures from GetResponse are not caught here, so they leave Page_Load
        // and no <test> document is written.
        using (System.Net.WebResponse response = requestObj.GetResponse()) {
            using (Stream resStream = response.GetResponseStream()) {
                // Create an instance of a XmlTextReader and supply 
                //it with a stream for the URL. 
                XmlTextReader xmlReader = new XmlTextReader(resStream);
                // Setting XmlResolver to null stops external DTDs and entities from being fetched
                // while the reply loads.
                xmlReader.XmlResolver = null;
                // Point the XMLDocument to the XmlTextReader 
                //that points to the XML data
                xmlDoc.Load(xmlReader);
            }
        }

        //Verify output. Any error will add a child node to the output XML document
        if (xmlDoc.SelectSingleNode("//error") != null) {
            // An error element anywhere in the adaptor's reply counts as failure, and only the
            // text of the first one is reported.
            this.textError.Append("<error><![CDATA[Error: " + xmlDoc.SelectSingleNode("//error").InnerText + "]]></error>");
        } else {
            this.textSuccess.Append("<success><![CDATA[The SP2007 adaptor runs successfully.]]></success>");
        }
    }
}
