using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;

/// <summary>
/// This page is used to check the status of the cardioTracker
/// system components, including:
/// 
/// Web Server.
/// Database Server.
/// Cardiolog Scheduling Service.
/// Cardiolog active registered services (SP2003, SP2007, ...).
/// 
/// This page must be configured in the cardiolog web.config file
/// </summary>
public partial class Monitor : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        Response.ContentType = "text/xml";
                
        string Output = "";
        XmlDocument xml = new XmlDocument();
        try
        {   
            // This web server is running
            MonitorWS ws = new MonitorWS();
            // The status is written only after GetStatus returns, so a failure leaves no partial
            // XML ahead of the error document.
            xml = ws.GetStatus();

            Response.Write(xml.OuterXml);
        }
        catch (Exception ex)
        {
            // The fallback keeps the same cardiologStatus/cardiologServices shape, with status
            // ERROR and an empty services list, so consumers parse one structure either way.
            Output = "<cardiologStatus>";
            Output += "<cardiologServices status=\"ERROR\">";
            Output += "<error><![CDATA[Internal error catched in monitoring process: " + ex.Message + "]]></error>";
            Output += "<services/></cardiologServices></cardiologStatus>";
            Response.Write(Output);
        }      
    }
}
