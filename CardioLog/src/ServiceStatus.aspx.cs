using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Net;
using System.Xml;
using CardioLog.API;


public partial class Management_Monitor_ServiceStatus : System.Web.UI.Page
{
    public string logFilePath = string.Empty;
    public string LogFileUrl = string.Empty;

    /// <summary>
    /// This runs only on the first request, not on postbacks. Any exception is swallowed, so every
    /// label set before the failure keeps its text and the rest keep their markup defaults.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            try
            {
                // A missing itemId converts to 0, while a non-numeric value throws and ends the
                // load.
                int itemId = Convert.ToInt32(Request.Params["itemId"]);
                string name = Handlers.GetHandlerFriendlyNameByID(itemId);
                string elementId = Handlers.GetHandlerNameByID(itemId);
                // Only the exact string "False" marks the service as failing. A missing or any
                // other value is treated as healthy.
                bool status = (Request.Params["status"] == "False" ? false : true);

                System.DateTime runtime;

                CardioLog.API.HandlersInstances services = new CardioLog.API.HandlersInstances(itemId);

                int scheduleType = services.ScheduleType;
                long milisec = services.Miliseconds;
                // Integer division truncates the value, so 90500 ms is shown as 90 seconds.
                long seconds = milisec / 1000;

                string LogFilesPath = CardioLog.API.GlobalSettings.Get("Maintenance", "LogFilesPath");
                LogFilesPath = LogFilesPath.Trim();

                //Take the log file path from the handler table.
                //If the file doesn't exist, we don't produce a hyperlink to the file
                if (Directory.Exists(LogFilesPath))
                {
                    CardioLog.API.Handlers service = new CardioLog.API.Handlers(itemId);
                    // The setting is joined to the file name with no separator added, so the
                    // setting must end with a backslash.
                    logFilePath = LogFilesPath + service.LogFile;
                    
                    // A blank logFilePath hides the hyperlink further down.
                    if (!File.Exists(logFilePath))
                    {
                        logFilePath = "";
                    }
                }

                // An unrecognised schedule type matches no case and leaves the label unchanged.
                switch (scheduleType)
                {
                    //runs every ...
                    case (int)CardioLog.API.Handlers.enScheduleType.Interval:
                        lblScheduleType.Text = name + " runs in intervals of " + seconds.ToString() + " seconds";
                        break;

                    //schedule every hour means every starting hour....
                    case (int)CardioLog.API.Handlers.enScheduleType.Hour:
                        lblScheduleType.Text = name + " runs every hour and " + seconds.ToString() + " seconds";
                        break;

                    //schedule every day
                    case (int)CardioLog.API.Handlers.enScheduleType.Day:
                        lblScheduleType.Text = name + " runs every day at 24:00 and " + seconds.ToString() + " seconds";
                        break;

                    //schedule every week
                    case (int)CardioLog.API.Handlers.enScheduleType.Week:
                        lblScheduleType.Text = name + " runs every week on Sunday at 24:00 and " + seconds.ToString() + " seconds";
                        break;

                    //schedule every month
                    case (int)CardioLog.API.Handlers.enScheduleType.Month:
                        lblScheduleType.Text = name + " runs on the 1st of every month at 24:00 and " + seconds.ToString() + " seconds";
                        break;

                    //schedule every year
                    case (int)CardioLog.API.Handlers.enScheduleType.Year:
                        lblScheduleType.Text = name + " runs every year on January 1st at 24:00 and " + seconds.ToString() + " seconds";
                        break;
                }

                //Last run time
                CardioLog.API.GlobalSettings runTimeValue = new CardioLog.API.GlobalSettings(elementId, "LastRun");
                // Trim() never returns null, so in effect only an empty value counts as "did not
                // run".
                if (runTimeValue != null && runTimeValue.Value.Trim() != null && runTimeValue.Value.Trim() != string.Empty)
                {
                    runtime = Util.convertToDate(runTimeValue.Value.Trim());
                    lblLastRunTime.Text = name + " last runtime was at " + runtime.ToString();
                }
                //If the service wasn't run and the settings for it is empty:                
                else
                {
                    lblLastRunTime.Text = name + " did not run";
                    // This text can be overwritten by the status block below.
                    statusDiv.InnerText = name + " did not run";
                }

                //Next run time                    
                lblNextRunTime.Text = name + " next runtime is at " + CardioLog.API.Util.CalculateNextRuntime(scheduleType, seconds);                


                //Status
                if (!status)
                {
                    //If status is false need to search in monitor.aspx that this is indeed the issue. 
                    //If the service is marked as "false" but in fact functioning then its OK.
                    string CardioLogRoot = System.Configuration.ConfigurationManager.AppSettings["CardioLogRoot"].ToString();
                    //Change the pulse data "end point" from Lite to API
                    CardioLogRoot = CardioLogRoot.Replace("Lite", "API");


                    //Get the last monitor status
                    HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(CardioLogRoot + "Monitor/Logs/monitor.aspx");
                    // The request runs under the identity of the application process.
                    webrequest.Credentials = CredentialCache.DefaultCredentials;
                    webrequest.Accept = "text/xml";
                    HttpWebResponse WebResponse = (HttpWebResponse)webrequest.GetResponse();
                    StreamReader strmread = new StreamReader(WebResponse.GetResponseStream());
                    XmlDocument newxml = new XmlDocument();
                    // With no resolver, external DTDs and entities are not fetched during the
                    // load.
                    newxml.XmlResolver = null;

                    //the reason to decode the response is if there is any html in the xml parameters (example gui fields)
                    newxml.LoadXml(System.Web.HttpUtility.HtmlDecode(strmread.ReadToEnd()));
                    WebResponse.Close();


                    XmlNode xmlnode = newxml.DocumentElement;
                    // If no service element has this id, nodeservice is null and the next call
                    // throws into the catch.
                    XmlNode nodeservice = xmlnode.SelectSingleNode("//service[@id=\"" + elementId + "\"]");

                    //Select the node for this service
                    XmlNode onenode = nodeservice.SelectSingleNode("error");

                    //now try to see if the requested service has an error subnode. If there is an error subnode the status should be false
                    if (onenode != null)
                    {
                        statusDiv.InnerText = onenode.InnerText;
                    }
                    else
                    {
                        statusDiv.Attributes["style"] = "color:black;";
                        statusDiv.InnerText = "OK";
                    }
                }
                else
                {
                    // Only the OK path overrides the colour, so failure text keeps the
                    // stylesheet's colour.
                    statusDiv.Attributes["style"] = "color:black;";
                    statusDiv.InnerText = ("OK");
                }

                //If no log files location in the settings or no file exist there no need to show the hyperlink
                if (logFilePath == string.Empty)
                {
                    HyperFileUrl.Visible = false;
                }
                else
                {
                    //actual url
                    HyperFileUrl.NavigateUrl = @"\\" + Environment.MachineName + "\\" + logFilePath.Replace(":", "$");
                }

            }
            catch (Exception) { }
        }
    }
}
