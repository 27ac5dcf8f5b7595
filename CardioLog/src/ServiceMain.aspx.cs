/*
 * Shows the scheduling services' status and the AlertServices setting in a dialog. On the first
 * request it reads the alert flag, looks up the CardioLogScheduler handler id and labels the
 * service from the state query value. It then reads the cardiologServices element of the monitor
 * XML report to show OK or the reported error. btnOK stores the checkbox as 1 or 0 and closes the
 * window, and btnCancel closes it without saving.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using System.Net;
using System.Xml;
using CardioLog.API;

public partial class Management_Monitor_ServiceMain : System.Web.UI.Page
{
    public bool m_ServiceStatus = true;
    public string m_SchedulerId = "";

    protected System.Web.UI.WebControls.Label lblState;
    protected System.Web.UI.HtmlControls.HtmlGenericControl statusDiv;
    protected System.Web.UI.WebControls.CheckBox chkAlert;
    protected System.Web.UI.WebControls.LinkButton btnCancel;
    protected System.Web.UI.WebControls.LinkButton btnOK;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;

    protected void btnOK_Click(object sender, EventArgs e)
    {
        if (!IsStartupScriptRegistered("Startup"))
        {
            String scriptString = "<script>self.close();</script>";
            RegisterStartupScript("Startup", scriptString);
        }
		try
		{
			string alert = "0";
			if (chkAlert.Checked)
			{
				alert = "1";
			}
			
			GlobalSettings api = new GlobalSettings("CardioLog", "AlertServices");
			api.Value = alert;
			api.Update();
		}
		catch (Exception)
		{
		}
    }

    protected void btnCancel_Click(object sender, System.EventArgs e)
    {
        Response.Write("<script>self.close();</script>");
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
        if(!IsPostBack)
        {
			string alert = GlobalSettings.Get("CardioLog", "AlertServices");
            chkAlert.Checked = alert == "1"? true : false; 

            m_SchedulerId = Handlers.GetHandlerIDByName("CardioLogScheduler").ToString();

            // Only the exact text False marks the service as stopped; a missing parameter shows
            // Started.
            bool appState = Request.Params["state"] == "False" ? false : true;

            if (appState == false)
            {
                lblState.Text = "Stopped";
                lblState.CssClass = "error";
            }
            else
            {
                lblState.Text = "Started";
            }

            string logsUrl = System.Configuration.ConfigurationManager.AppSettings["CardioLogRoot"].ToString();
            // Replaces every Lite in the configured root with API. A root ending in CardioLogLite/
            // therefore sends the request to CardioLogAPI/Monitor/Logs/monitor.aspx.
            logsUrl = logsUrl.Replace("Lite", "API");

            HttpWebRequest httpReq;
            httpReq = (HttpWebRequest)WebRequest.Create(logsUrl + "Monitor/Logs/monitor.aspx");
            httpReq.Credentials = CredentialCache.DefaultCredentials;
            httpReq.Accept = "text/xml"; // important
            HttpWebResponse httpResp = (HttpWebResponse)httpReq.GetResponse();
            StreamReader resultStream = new StreamReader(httpResp.GetResponseStream());
            XmlDocument xmlResult = new XmlDocument();
            xmlResult.LoadXml(HttpUtility.HtmlDecode(resultStream.ReadToEnd()));
            httpResp.Close();

            XmlNode root = xmlResult.DocumentElement;
            // The path is relative to the root element, so cardiologServices must be its direct
            // child. If it is missing, the attribute read throws and the catch below ends the
            // load.
            XmlNode mainNode = root.SelectSingleNode("cardiologServices");
            string status = mainNode.Attributes["status"].Value;

            // m_ServiceStatus becomes false only when a non-OK status comes with an error child.
            if (status != "OK")
            {
                XmlNode errorNode = mainNode.SelectSingleNode("error");

                if (errorNode != null)
                {
                    statusDiv.InnerText = errorNode.InnerText;
                    m_ServiceStatus = false;
                }

            }
            else
            {
                statusDiv.Attributes["style"] = "color:black;";
                statusDiv.InnerText = "OK";
            }
        }
        else
        {
            // Postbacks set a fixed scheduler id instead of looking it up.
            m_SchedulerId = "999999";
        }
        }
        catch (Exception)
        {
            // Ignore error
        }
    }

    protected DefaultProfile Profile
    {
        get
        {
            return (DefaultProfile)this.Context.Profile;
        }
    }
    protected HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }
}
