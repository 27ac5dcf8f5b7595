/*
 * Edits or deletes one monitored source, identified by its url. On the first request Page_Load
 * requires the itemId parameter and loads that source into the text boxes. When the status
 * parameter is False, it fetches the monitor XML report to show the error recorded for that url;
 * otherwise it shows OK. btnSave updates title and threshold, btnDelete removes the record, and
 * both close the window through a startup script that calls dialogArguments.callback with 0.
 * Failures keep the dialog open and show the message in errorDiv.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using CardioLog.API;
using SystemSettings = CardioLog.API.SystemSettings;
using System.Net;
using System.Xml;


public partial class Management_Monitor_editMonitoredSource : System.Web.UI.Page
{
	protected System.Web.UI.WebControls.Label Label1;
	protected System.Web.UI.WebControls.Label Label2;
	protected System.Web.UI.WebControls.Label Label3;
	protected System.Web.UI.WebControls.TextBox txtUrl;
	protected System.Web.UI.WebControls.TextBox txtTitle;
	protected System.Web.UI.WebControls.TextBox txtThreshold;
    protected System.Web.UI.HtmlControls.HtmlGenericControl statusDiv;
	protected System.Web.UI.HtmlControls.HtmlGenericControl errorDiv;
	protected System.Web.UI.WebControls.LinkButton btnCancel;
    protected System.Web.UI.WebControls.LinkButton btnDelete;
	protected System.Web.UI.WebControls.LinkButton btnSave;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;

	protected void Page_Load(object sender, System.EventArgs e)
	{
		if (!IsPostBack)
		{
			// get itemId from query string
			if (Request.Params["itemId"] == null)
			{
				// A missing itemId throws out of Page_Load, and there is no catch here, so the
				// request fails.
				throw new Exception("Missing item id");
			}

			string url = Request.Params["itemId"];
			SystemSettings.MonitoredSources source = new SystemSettings.MonitoredSources(url);

			txtUrl.Text = url;
			txtTitle.Text = source.Title;
			txtThreshold.Text = source.Threshold.ToString();

            // Only the exact text False triggers the report request; any other value shows OK
            // without contacting the monitor page.
            bool appState = Request.Params["status"] == "False" ? false : true;

            if (appState == false)
            {

                string logsUrl = System.Configuration.ConfigurationManager.AppSettings["CardioLogRoot"].ToString();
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
                XmlNode sourceNode = null;
                // Nodes are matched by comparing the url attribute in code, exactly, and the first
                // match wins, so the url needs no quoting inside an XPath expression.
                foreach (XmlNode node in root.SelectNodes("//source"))
                {
                    XmlAttribute urlAttr = node.Attributes["url"];
                    if (urlAttr != null && urlAttr.Value == url)
                    {
                        sourceNode = node;
                        break;
                    }
                }

                // The matched node needs an error child. If no node matches or the child is
                // missing, the lookup throws and the page load fails.
                string error = sourceNode.SelectSingleNode("error").InnerText;

                statusDiv.InnerText = error;
            }
            else
            {
                statusDiv.Attributes["style"] = "color:black;";
                statusDiv.InnerText = "OK";
            }
		}
	}

	protected void btnSave_Click(object sender, System.EventArgs e)
	{
		try
		{
			if (txtUrl.Text != "" && txtTitle.Text != "" && txtThreshold.Text != "")
			{
				// The record is loaded by the url now in txtUrl, so only title and threshold
				// change. A non-numeric threshold throws before Update, and the catch shows the
				// message.
				SystemSettings.MonitoredSources source = new SystemSettings.MonitoredSources(txtUrl.Text);
				source.Title = txtTitle.Text;
				source.Threshold = Convert.ToInt32(txtThreshold.Text);
				source.Update();

				if (!IsStartupScriptRegistered("Startup"))
				{
					String scriptString = "<script>self.close(); if (dialogArguments.callback) dialogArguments.callback(0);</script>";
					RegisterStartupScript("Startup", scriptString);
				}
			}
			else
			{
				errorDiv.InnerText = "Please fill out all the fields";
			}
		}
		catch (Exception ex)
		{
			errorDiv.InnerText = "Failed to update Source: " + ex.Message;
		}
	}

	protected void btnCancel_Click(object sender, System.EventArgs e)
	{
		Response.Write("<script>self.close();</script>");
	}

	#region Web Form Designer generated code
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

    protected void btnDelete_Click(object sender, System.EventArgs e)
    {
        try
        {
            // Deletion also uses the url in the text box as the key. The callback in the startup
            // script runs before the window closes.
            SystemSettings.MonitoredSources source = new SystemSettings.MonitoredSources(txtUrl.Text);
            source.Delete();

			if (!IsStartupScriptRegistered("Startup"))
			{
				String scriptString = "<script>dialogArguments.callback(0); self.close();</script>";
				RegisterStartupScript("Startup", scriptString);
			}
		}
        catch (Exception ex)
        {
            errorDiv.InnerText = "Failed to delete source: " + ex.Message;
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
