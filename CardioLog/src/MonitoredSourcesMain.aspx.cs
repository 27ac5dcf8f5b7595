/*
 * Shows and edits the default event-monitoring settings. On the first request it loads the alert
 * flag, threshold and period from GlobalSettings. It then asks the monitor page under the API root
 * for an XML report and shows the event counts and status of the source whose url attribute is
 * empty. btnOK saves the three settings back and closes the window through a startup script, and
 * btnCancel closes it at once. m_Status turns false only when the report shows an error for that
 * source.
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
using System.Configuration;


public partial class Management_Monitor_MonitoredSourcesMain : System.Web.UI.Page
{

    public bool m_Status = true;
    public string m_SchedulerId = "";

    protected System.Web.UI.HtmlControls.HtmlGenericControl statusDiv;
	protected System.Web.UI.WebControls.Label lblProcessedEvents;
	protected System.Web.UI.WebControls.Label lblTempEvents;
    protected System.Web.UI.WebControls.Label lblLostEvents;
    
	protected System.Web.UI.WebControls.TextBox txtThreshold;
	protected System.Web.UI.WebControls.TextBox txtPeriod;

	protected System.Web.UI.WebControls.CheckBox chkAlert;
	protected System.Web.UI.WebControls.LinkButton btnCancel;
	protected System.Web.UI.WebControls.LinkButton btnOK;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;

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

    protected void btnOK_Click(object sender, EventArgs e)
    {
        // The close script is registered before saving, so the window closes even when an Update
        // throws and the catch block writes its alert.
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
			
			GlobalSettings alertEvents = new GlobalSettings("CardioLog", "AlertEvents");
			alertEvents.Value = alert;
			alertEvents.Update();

			GlobalSettings threshold = new GlobalSettings("CardioLog", "DefaultEventsThreshold");
			// Threshold and period are stored exactly as typed, with no numeric check. If one
			// Update throws, the settings after it are not saved.
			threshold.Value = txtThreshold.Text;
			threshold.Update();

			GlobalSettings period = new GlobalSettings("CardioLog", "DefaultEventsPeriod");
			period.Value = txtPeriod.Text;
			period.Update();
		}
		catch (Exception ex)
		{
			Response.Write("<script>alert('" + HttpUtility.JavaScriptStringEncode(ex.Message) + "');</script>");
		}
	}

	protected void btnCancel_Click(object sender, System.EventArgs e)
	{
		Response.Write("<script>self.close();</script>");
	}

	protected void Page_Load(object sender, EventArgs e)
	{
		// Any failure in this block, such as an unreachable monitor page or a missing node, ends
		// the load silently. Controls filled before the failure keep their values, and the rest
		// stay at their defaults.
		try
		{
        if(!IsPostBack)
        {

			string alert = GlobalSettings.Get("CardioLog", "AlertEvents");
            chkAlert.Checked = alert == "1"? true : false; 

			string threshold = GlobalSettings.Get("CardioLog", "DefaultEventsThreshold");
			txtThreshold.Text = threshold;

			string period = GlobalSettings.Get("CardioLog", "DefaultEventsPeriod");
			txtPeriod.Text = period;

            m_SchedulerId = Handlers.GetHandlerIDByName("CardioLogScheduler").ToString();

            string logsUrl = System.Configuration.ConfigurationManager.AppSettings["CardioLogRoot"].ToString();
            // Every occurrence of Lite in the configured root becomes API. A root ending in
            // CardioLogLite/ therefore sends the request to
            // CardioLogAPI/Monitor/Logs/monitor.aspx.
            logsUrl = logsUrl.Replace("Lite", "API");

            HttpWebRequest httpReq;
            httpReq = (HttpWebRequest)WebRequest.Create(logsUrl + "Monitor/Logs/monitor.aspx");
            httpReq.Credentials = CredentialCache.DefaultCredentials;
            httpReq.Accept = "text/xml"; // important
            HttpWebResponse httpResp = (HttpWebResponse)httpReq.GetResponse();
            StreamReader resultStream = new StreamReader(httpResp.GetResponseStream());
            XmlDocument xmlResult = new XmlDocument();
            // The body is HTML-decoded before parsing, so entity-encoded markup in the response is
            // read as XML.
            xmlResult.LoadXml(HttpUtility.HtmlDecode(resultStream.ReadToEnd()));
            httpResp.Close();

            XmlNode root = xmlResult.DocumentElement;
            // Selects the first source element anywhere in the report whose url attribute is
            // empty.
            XmlNode sourceNode = root.SelectSingleNode("//source[@url='']");

            string status = sourceNode.Attributes["status"].Value;

			lblProcessedEvents.Text = sourceNode.SelectSingleNode("processedEvents").Attributes["count"].Value;
			lblTempEvents.Text = sourceNode.SelectSingleNode("tempEvents").Attributes["count"].Value;
            lblLostEvents.Text = sourceNode.SelectSingleNode("lostEvents").Attributes["count"].Value;
			
			// A non-OK status without an error child leaves statusDiv untouched and m_Status true.
			if (status != "OK")
            {
                XmlNode errorNode = sourceNode.SelectSingleNode("error");

                if (errorNode != null)
                {
                    statusDiv.InnerText = errorNode.InnerText;
                    m_Status = false;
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
            // On postbacks the scheduler id is set to a fixed value instead of being looked up.
            m_SchedulerId = "999999";
        }
		}
		catch (Exception)
		{
			// Ignore error
		}
    }
}
