/*
 * Runs a configuration step with four stages: switch the "OMAgent" handler to an hourly interval
 * schedule, restart the scheduling Windows service, wait until the service log and the handler's
 * LastRun show a run, then restore the handler's original schedule and restart the service again.
 * Progress is reported by overwriting status_step4.js with one update(4, ...) line per stage, and
 * the file is deleted when the request ends. On failure, restoring the schedule and restarting are
 * attempted, and the error is sent to the parent frame's showerror script.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using CardioLog.API;
using System.IO;
using CardioLog.API.SystemSettings;
using System.Text.RegularExpressions;
using System.Threading;

public partial class configuration_step4 : System.Web.UI.Page
{
    private bool enableNextButton = false;
    /// <summary>
    /// These four markers delimit the service log entries that checkServiceLog parses. "Message : "
    /// and "Error   : " are both ten characters long, which checkServiceLog relies on.
    /// </summary>
    private string m_LogPrefix = "_____________________________________";
    private string m_LogTime = "Time    : ";
    private string m_LogMessage = "Message : ";
    private string m_LogError = "Error   : ";
    private string m_TroubleshootSection = "";

    /// <summary>
    /// These are defaults only; Page_Load overwrites both with the handler's current values on
    /// every request.
    /// </summary>
    private int m_OrigScheduleType = 2;
    private long m_OrigMiliseconds = 1;

    public string gotoNextStep = string.Empty;

    protected void Page_Load(object sender, EventArgs e)
    {
        // Read before anything changes so that the catch block and Step4StartService can put the
        // schedule back.
        int HandlerID = Handlers.GetHandlerIDByName("OMAgent");
        HandlersInstances handlerInstances = new HandlersInstances(HandlerID);

        this.m_OrigScheduleType = handlerInstances.ScheduleType;
        this.m_OrigMiliseconds = handlerInstances.Miliseconds;

        try
        {
            if (!Page.IsPostBack)
            {
                // A request with done=true only shows the status tree. Any other first request
                // runs the whole reschedule-and-restart sequence on the request thread, and the
                // request does not finish until the service has reported a run or its time is up.
                if (Request.Params["done"] != null && Request.Params["done"] == "true")
                {
                    done();

                    if (Request.Params["skip"] != null && Request.Params["skip"] == "true")
                    {
                        gotoNextStep = "gotoNextStep()";
                    }
                }
                else
                {
                    Step4StartService();
                    // Reached only after the whole sequence succeeded; it tells the parent frame
                    // to move to the next step.
                    Response.Write("<script>parent.next(4);</script>");
                }
            }

            displayStatusDiv("none");
        }
        catch (Exception exp)
        {
            string serviceName;
            // Restore and restart errors are swallowed so the original exception is the one
            // reported.
            try
            {
                /* Restore previous schedule type */
                ChangeServiceScheduleType("OMAgent", this.m_OrigScheduleType, this.m_OrigMiliseconds);
                serviceName = Util.GetSchedulingServiceName();
                restartService(serviceName);
            }
            catch (Exception)
            {
            }

            // encodeJS keeps the message from breaking the double-quoted JavaScript string it is
            // placed in.
            Response.Write("<script>parent.document.all['btnPrev'].disabled=false;parent.showerror(4, \"<table><tr><td>" + encodeJS(exp.Message) +
                    "</td></tr><tr><td>For assistance, please contact <a target='_blank' href='http://support.example/' style='font-size:11px'>Product Support</a>.</td></tr></table>\", \"" + m_TroubleshootSection + "\")</script>");
            if (enableNextButton)
                Response.Write("<script>parent.document.all['btnNext'].disabled=false;</script>");
        }
        finally
        {
            try
            {
                // Removed on success and on failure; a missing file or a delete error is ignored.
                File.Delete(Server.MapPath("/CardioLogLite/Configuration/status_step4.js"));
            }
            catch (Exception)
            {
            }
        }
    }

    private void displayStatusDiv(string statusDiv)
    {
        LblError.Style["display"] = (statusDiv == "error") ? "block" : "none";
        LblWarning.Style["display"] = (statusDiv == "warning") ? "block" : "none";
        LblSuccess.Style["display"] = (statusDiv == "success") ? "block" : "none";
    }

    private void done()
    {
        phTreeServiceStatus.Visible = true;
    }

    private void Step4StartService()
    {
        divServiceStatus.InnerHtml = "";

        // File.CreateText overwrites, so the file holds only the latest stage's line.
        StreamWriter sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step4.js"));
        sw.WriteLine("update(4, 'Changing the Portal Tree Updates service schedule type to Interval...');");
        sw.Close();

        // 3600000 milliseconds is one hour.
        ChangeServiceScheduleType("OMAgent", (int)Handlers.enScheduleType.Interval, 3600000);

        Thread.Sleep(2000);

        sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step4.js"));
        sw.WriteLine("update(4, 'Starting the CardioLog Lite Scheduling Service...');");
        sw.Close();

        string serviceName = Util.GetSchedulingServiceName();

        // Taken before the restart so a LastRun written earlier cannot count as the new run.
        DateTime StartDateTime = DateTime.Now;

        Thread.Sleep(2000);
        restartService(serviceName);
        Thread.Sleep(2000);

        /* check service status: successful uses the log file */
        sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step4.js"));
        sw.WriteLine("update(4, 'Running the CardioLog Lite Scheduling Service. This may take several minutes...');");
        sw.Close();

        // This throws if the service log was not written recently or its last entry is an error,
        // in which case the component wait below never runs.
        CheckServiceInternalStatus();

        CheckServiceComponentStatus("OMAgent", StartDateTime);

        sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step4.js"));
        sw.WriteLine("update(4, 'Configuring the Portal Tree Updates service schedule type back to Daily...');");
        sw.Close();

        ChangeServiceScheduleType("OMAgent", this.m_OrigScheduleType, this.m_OrigMiliseconds);

        Thread.Sleep(2000);

        sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step4.js"));
        sw.WriteLine("update(4, 'Restarting the CardioLog Lite Scheduling Service...');");
        sw.Close();

        restartService(serviceName);
        Thread.Sleep(2000);
    }

    private void ChangeServiceScheduleType(string serviceName, int scheduleType, long milliseconds)
    {
        try
        {
            int HandlerID = Handlers.GetHandlerIDByName(serviceName);
            HandlersInstances handlerInstances = new HandlersInstances(HandlerID);
            
            handlerInstances.ScheduleType = scheduleType;
            handlerInstances.Miliseconds = milliseconds;
            handlerInstances.Update();
        }
        catch (System.Exception ex)
        {
            // The message carries HTML and the inner message so it can be shown in the parent
            // frame.
            throw new System.ApplicationException("Failed to change service schedule type. <br>Server Response: " + ex.Message + "<br>Verify that your user account is a local administrator on the CardioLog Lite server and that it has permissions to modify the following file: [CardioLog Lite Installation Directory]&#92;CardioLogScheduleServices&#92;Settings.config.");
            
        }
        
    }

    private void restartService(string serviceName)
    {
        try
        {
            bool bRestart;
            bRestart = WinService.IsRunning(serviceName);
            // Here bStarted means the service is stopped, either because it was not running or
            // because StopService succeeded. For example, a running service whose stop fails gives
            // "did not stop.", and a stopped service whose start fails gives "did not start."
            bool bStarted = bRestart ? false : true;

            if (bRestart == true)
            {
                bStarted = WinService.StopService(serviceName);
            }

            if (bStarted == true)
            {
                bRestart = WinService.StartService(serviceName);
            }	
            if (bStarted == false || bRestart == false)
            {
                throw new System.ApplicationException("The service did not " + (bStarted ? "start." : "stop."));
            }
        }
        catch (System.Exception ex)
        {
            throw new System.ApplicationException("Failed to restart the CardioLog Lite Scheduling Service. <br>Server Response: " + ex.Message + "<br>Verify that 'CardioLog Lite Scheduling Service' account is a local administrator on the CardioLog Lite server.");
        }
    }

    private void CheckServiceInternalStatus()
    {
        try {
			
			    /* Check log file modification */
                GlobalSettings setting = new GlobalSettings("Maintenance", "LogFilesPath");
                string scanServerLog = setting.Value.Trim() + "CardioLogServices.log";
			    bool bExists = false;
			    if ( File.Exists(scanServerLog) == true )
			    {			
				    DateTime now = DateTime.Now;
				    DateTime modDateTime = File.GetLastWriteTime(scanServerLog);

				    // A write within the last 10 seconds counts as a sign that the service is
				    // active.
				    if ( modDateTime.CompareTo(now.AddSeconds(-10)) > 0 )
				    {
						    bExists = true;
				    }	
			    }
			
			    if ( bExists == false )
			    {
				    // There is one retry: after 10 seconds the check repeats, so a log last
				    // written 15 seconds ago passes only if the service writes to it during the
				    // wait.
				    Thread.Sleep(10000); /* verify file was last accessed now */
			    }

			    bExists = false;
			    if ( File.Exists(scanServerLog) == true )
			    {			
				    DateTime now = DateTime.Now;
				    DateTime modDateTime = File.GetLastWriteTime(scanServerLog);

				    if ( modDateTime.CompareTo(now.AddSeconds(-10)) > 0 )
				    {
						    bExists = true;
				    }	
			    }

			    if ( bExists == false )
			    {
				    throw new ApplicationException("Failed to access service log file (" + scanServerLog + ").");
			    } 			
			    else
			    {
				    // checkServiceLog reads the same log again and throws if its last entry is an
				    // error.
				    checkServiceLog("CardioLogServices.log");
			    }
		    }
		    catch(Exception e)
		    {
                throw new ApplicationException("Failed to start the CardioLog Lite Scheduling Service. <br>Server Response: " + e.Message);
		    } 
    }

    private void checkServiceLog(String logFileName)
    {
        string error = "";
		    bool bError = false;
		    string fullContents = String.Empty;
        String logPath;

        GlobalSettings setting = new GlobalSettings("Maintenance", "LogFilesPath");
        logPath = setting.Value.Trim();

        // LogFilesPath is joined by plain concatenation, so it must end with a path separator.
        string logFile = logPath + logFileName;

        if (Directory.Exists(logPath) == true)
        {
            if (File.Exists(logFile) == true)
            {

                /* read file and find last modified date */
                using (StreamReader srLogs = File.OpenText(logFile))
                {

                    fullContents = srLogs.ReadToEnd();
                }

                // An empty log passes without error.
                if (fullContents != String.Empty)
                {
                    // Only the last entry, from the last separator line onwards, is examined.
                    int startPos = fullContents.LastIndexOf(this.m_LogPrefix);
                    // a log without the separator line is read whole
                    string tempStr = fullContents.Substring(Math.Max(startPos, 0));

                    int timePos = tempStr.IndexOf(this.m_LogTime);
                    int msgPos = tempStr.IndexOf(this.m_LogMessage);

                    // An entry without a Message label is treated as an error entry.
                    if (msgPos == -1)
                    {
                        msgPos = tempStr.IndexOf(this.m_LogError);
                        bError = true;
                    }

                    int msgContLen = (msgPos - (timePos + m_LogTime.Length));
                    // an entry without the time label before its message has no time
                    string logTimeString = (timePos == -1 || msgContLen < 0) ? string.Empty : tempStr.Substring(timePos + m_LogTime.Length, msgContLen).Trim();

                    // This works for both labels because both are ten characters long. If neither
                    // label is found, msgPos is -1, and the text from offset 9 is thrown.
                    error = tempStr.Substring(msgPos + m_LogMessage.Length);
                    if (bError == true)
                    {
                        throw new ApplicationException(error);
                    }
                }
            }
            else
            {
                throw new ApplicationException("CardioLog Lite Scheduling Service Log file (" + logFile + ") does not exist.");
            }
        }
        else
        {
            throw new ApplicationException("CardioLog Lite Scheduling Service Logs directory (" + logPath + ") does not exist.");
        }
    }
    

    private bool CheckServiceLastRun(string serviceComponentName, DateTime startDate)
    {
	    // LastRun is a per-component setting. Only a parsed value at or after startDate counts as
	    // a run; an empty value counts as none.
	    GlobalSettings setting = new GlobalSettings(serviceComponentName, "LastRun");
	    if ( ( setting != null ) && 
             (setting.Value.Trim() != null) &&
             (setting.Value.Trim() != "")
           )
	    {
            if (Util.convertToDate(setting.Value.Trim()).CompareTo(startDate) >= 0)
            {
                return true;
            }
            return false;
	    }
	    return false;
    }

    /// <summary>
    /// Polls every 2 seconds. The loop ends when a new LastRun appears or the component log's last
    /// entry is an error, which is thrown, and fails a minute before the request's time
    /// (executionTimeout) is up, which the restart that follows may take (a stop and a start).
    /// </summary>
    private void CheckServiceComponentStatus(String serviceComponentName, DateTime startDate)
    {
	    /* Check based on the service settings last run */
	    try
	    {
		    // Checked once before polling, so a run already recorded skips the loop.
		    bool bDone = CheckServiceLastRun(serviceComponentName, startDate);
		    while ( bDone == false )
		    {
                checkServiceLog(serviceComponentName + ".log");
			    bDone = CheckServiceLastRun(serviceComponentName, startDate);
			    Thread.Sleep(2000);
                // Example: with a ScriptTimeout of 600 seconds, the loop gives up once more than
                // nine minutes have passed since the request started.
                if (bDone == false && DateTime.Now.AddMinutes(1) > Context.Timestamp.AddSeconds(Server.ScriptTimeout))
                {
                    throw new ApplicationException("The service did not finish a run in time.");
                }
		    }
	    }
		    catch(Exception e)
		    {
			    // Only OMAgent gets the permissions hint; other components pass the inner message
			    // through.
			    if (serviceComponentName == "OMAgent")
                    throw new ApplicationException("Failed to run the Portal Tree Updates Service. <br>Server Response: " + e.Message + "<br>Verify that the 'CardioLog Lite Scheduling Service' account has read permissions for the SharePoint 2007 configuration and content databases.");
                else 
                    throw new ApplicationException(e.Message);
		    }
    }

    private string encodeJS(string value)
    {
        if (value == null) { return ""; }
        // Backslashes are doubled first so the backslash added for quotes below is not doubled
        // again. Double quotes then become \' and runs of whitespace, including line breaks,
        // become one space, so a "b" followed by a line break and c becomes a \'b\' c.
        string s = value.Replace(@"\", @"\\");
        s = System.Text.RegularExpressions.Regex.Replace(s, "\"", "\\'");
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");
        return s;
    }
}
