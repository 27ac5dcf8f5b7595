/*
 * Builds the monitoring dashboard's data on the first request. It emits one client-side Service
 * object per scheduled handler instance and one Source object per monitored source. It then
 * records whether the scheduling and monitoring Windows services are running and whether the
 * default source is within its event threshold. The three public flags start as true and keep that
 * value on postbacks, because Page_Load only updates them on the first request.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Web.Profile;
using CardioLog.API;
using SystemSettings = CardioLog.API.SystemSettings;

public partial class Management_Monitor_default : System.Web.UI.Page
{
    public bool m_ServiceState = true;
    public bool m_MonitoringServiceState = true;
    public bool m_SourceState = true;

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


    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            BindData();
            m_ServiceState = SystemSettings.WinService.IsRunning(Util.GetSchedulingServiceName());
            m_MonitoringServiceState = SystemSettings.WinService.IsRunning(Util.GetMonitoringServiceName());

            // Falls back to 1000 when DefaultEventsThreshold is missing or empty; a non-numeric
            // value makes Convert.ToInt32 throw.
            int threshold = 1000;
            string value = GlobalSettings.Get("CardioLog", "DefaultEventsThreshold");
            if (value != null && value!= "")
            {
                threshold = Convert.ToInt32(value);
            }
            m_SourceState = Util.IsSourceMonitored("", threshold);
        }
    }

    private void BindData()
    {
        StringBuilder sbTemp = new StringBuilder();

        HandlersInstances[] instances = HandlersInstances.All();
        foreach (HandlersInstances instance in instances)
        {
            Handlers h = new Handlers(instance.HandlerId);
		
            bool didServiceRun = false;
            GlobalSettings lastRun = new GlobalSettings(h.HandlerName, "LastRun");
            if (lastRun != null && lastRun.Value.Trim() != null && lastRun.Value.Trim() != "")
            {
                DateTime lastRunTime = CardioLog.API.Util.convertToDate(lastRun.Value.Trim());
                // Miliseconds is turned into whole seconds by integer division, so 90500 becomes
                // 90. didServiceRun stays false when the handler has no LastRun value.
                didServiceRun = CardioLog.API.Util.DidServiceRun(instance.ScheduleType, instance.Miliseconds / 1000, lastRunTime);
            }

            sbTemp.AppendFormat("new Service('{0}', '{1}', '{2}');\n", Util.encodeJS(h.HandlerId.ToString()), Util.encodeJS(h.HandlerFriendlyName), Util.encodeJS(didServiceRun.ToString()));
        }

        DataRow[] rows = SystemSettings.MonitoredSources.Dataset().Tables[0].Select();
        for (int i = 0; i < rows.Length; i++)
        {
            bool status = Util.IsSourceMonitored(rows[i]["url"].ToString(), Convert.ToInt32(rows[i]["threshold"]));
        
            // The threshold is written unquoted as a script number, while the bool status is
            // written as the quoted text True or False.
            sbTemp.AppendFormat("new Source('{0}', '{1}', {2}, '{3}');\n", Util.encodeJS(rows[i]["url"].ToString()), Util.encodeJS(rows[i]["title"].ToString()), rows[i]["threshold"], status);
        }
        // All Service and Source entries go out together as one script block under the key data.
        this.Page.RegisterClientScriptBlock("data", "<script>" + sbTemp.ToString() + "</script>");
	}
}
