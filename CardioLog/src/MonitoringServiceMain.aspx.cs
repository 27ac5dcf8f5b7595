/*
 * Shows whether the monitoring service is started or stopped, as passed in the state query value,
 * and closes its window when OK is clicked.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using CardioLog.API;


public partial class Management_Monitor_MonitoringServiceMain : System.Web.UI.Page
{
    public bool m_ServiceStatus = true;
    public string m_SchedulerId = "";

    protected System.Web.UI.WebControls.Label lblState;
    protected System.Web.UI.HtmlControls.HtmlForm Form1;

    protected void btnOK_Click(object sender, EventArgs e)
    {
        // The close script runs when the postback response loads.
        if (!IsStartupScriptRegistered("Startup"))
        {
            String scriptString = "<script>self.close();</script>";
            RegisterStartupScript("Startup", scriptString);
         }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
        if (!IsPostBack)
        {

            // Only the exact text False means stopped; a missing or different value shows Started.
            bool appState = Request.Params["state"] == "False" ? false : true;

            if (appState == false)
            {
                lblState.Text = "Stopped";
                lblState.CssClass = "errorColor";
            }
            else
            {
                lblState.Text = "Started";
            }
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
