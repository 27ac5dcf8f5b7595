using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections;
using CardioLog.API;
using SystemSettings = CardioLog.API.SystemSettings;
using System.Configuration;
using System.Data;
using System.Threading;

    /// <summary>
    /// 'Page Load' the processing of Step5.
    /// Displaying of wizard's parameter variables used in Step5.
    ///</summary>
    public partial class Configuration_Step5 : System.Web.UI.Page
    {

         bool enableNextButton = false;

         /// <summary>
         /// Marks the start of each log entry; only the text after the last occurrence in the log
         /// file is inspected, so the newest entry decides the result.
         /// </summary>
         string m_LogPrefix = "_____________________________________";
         /// <summary>
         /// This and the two labels below must match the service log layout exactly, including
         /// padding, because their lengths are used to cut the time and message out of an entry.
         /// </summary>
         string m_LogTime = "Time    : ";
         string m_LogMessage = "Message : ";
         string m_LogError = "Error   : ";
         string m_TroubleshootSection = "";

         /// <summary>
         /// Placeholders only; Page_Load overwrites both from the Maintenance handler before
         /// anything can change the schedule, so the restore always puts back the values read on
         /// this request.
         /// </summary>
         int m_OrigScheduleType = 1;
         long m_OrigMiliseconds = 1;

         public string EventsReportUrl = "";

         /// <summary>
         /// When this request started; a Maintenance LastRun before it is not this run's.
         /// </summary>
         DateTime m_StartTime = DateTime.Now;

        
		/// <summary> 
		/// Method that Processes the Usage Data.
		/// Checks if any error encountered.        
		///</summary>
		/// <remarks>
		/// Data and files cleanup occur in the finally clause.
		/// </remarks>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            try
            {   
                // Reads the current schedule before the first postback check so the catch block
                // can restore it even when the failure happens inside Step5UsageDataProcessing.
                int handlerID = Handlers.GetHandlerIDByName("Maintenance");
                HandlersInstances handlerInstance = new HandlersInstances(handlerID);
                m_OrigScheduleType = handlerInstance.ScheduleType;
                m_OrigMiliseconds = handlerInstance.Miliseconds;

                if(!this.Page.IsPostBack)
                {
                    if(Request.Params["done"] != null && Request.Params["done"] == "true")
                    {
                        done();
                    }
                    else
                    {
                        // Start the update of the usage reports by calling the CardioLogScheduleServices service
                        Step5UsageDataProcessing();
                        // Install is complete - programmatically click the Next button as SharePoint data is valid
                        Response.Write("<script>parent.next(5);</script>");
                    }
                }
            }
            catch(Exception ex)
            {
                // The done request only shows the final page and never touches the schedule or
                // service, so there is nothing to restore or report.
                if(!(Request.Params["done"] != null && Request.Params["done"] == "true"))
                {
                    try
                    {
                        // Restoring is best effort; a second failure here is swallowed so the
                        // original error message still reaches the wizard.
                        ChangeServiceScheduleType("Maintenance", m_OrigScheduleType, m_OrigMiliseconds);
                        string serviceName = Util.GetSchedulingServiceName();
                        restartService(serviceName);
                    }
                    catch{}                    

                    // The message is placed inside a double-quoted JavaScript string, so it passes
                    // through encodeJS; a raw double quote or line break in ex.Message would end
                    // the string early.
                    Response.Write("<script>parent.document.all['btnPrev'].disabled=false;parent.showerror(5, \"<table><tr><td>" 
                        + encodeJS(ex.Message) 
                        + "</td></tr><tr><td>" 
                        + "For assistance, contact <a target='_blank' href='http://www.support-portal.example/Support/' class='wizLink'>Dordalio Support</a>."
                        + "</td></tr></table>"
                        + "\", \"" + m_TroubleshootSection
                        + "\")</script>");
                    // Set only by the URL mismatch warning, which lets the user finish the wizard;
                    // the error panel is then shown as a warning instead.
                    if(enableNextButton)
                    {
                        Response.Write("<script>parent.document.all['btnNext'].disabled=false;</script>");
                        Response.Write("<script>parent.document.all['LblWarning'].innerHTML = parent.document.all['LblError'].innerHTML;parent.document.all['LblError'].style.display = 'none';parent.document.all['LblWarning'].style.display = 'block';</script>");
                    }
                }
            }
            finally
            {                
                try
                {
                    // The status file is removed on every outcome so a later run of this step
                    // starts without stale progress text.
                    System.IO.File.Delete(Server.MapPath("/CardioLogLite/Configuration/status_step5.js"));
                }
                catch {}               
            }
        }

        /// <summary>
        /// Method that Processes the Usage Data by calling the CardioLogScheduleServices service.
        /// It checks if any error encountered.        
        ///</summary>
        private void Step5UsageDataProcessing()
        {
            // Output status messages to the status file
            StreamWriter sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step5.js"));
            // Each status write recreates the file with a single update call, so the wizard always
            // sees only the latest message.
            sw.WriteLine("update(5, 'Configuring the Usage Data Processing service schedule type to Interval...');");
            sw.Close();

            // Change the schedule type of the Maintenance job to interval
            ChangeServiceScheduleType("Maintenance", (int)Handlers.enScheduleType.Interval, 3600000);
            // These pauses give the polling wizard time to read each status message before it is
            // overwritten.
            System.Threading.Thread.Sleep(2000);

            // Output status messages to the status file
            sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step5.js"));
            sw.WriteLine("update(5, 'Starting the CardioLog Lite Scheduling Service...');");
            sw.Close();

            // Start Scheduling service
            string serviceName = Util.GetSchedulingServiceName();
            // The schedule change only takes effect after the service reloads it, so it must come
            // after ChangeServiceScheduleType.
            restartService(serviceName);

            System.Threading.Thread.Sleep(2000);

            // Output status messages to the status file
            sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step5.js"));
            sw.WriteLine("update(5, 'Running the CardioLog Lite Scheduling Service. This may take several minutes...');");
            sw.Close();

            System.Threading.Thread.Sleep(2000);

            // Wait until the Maintenance job has run
            CheckServiceComponentStatus("Maintenance");  
            
            // Output status messages to the status file
            sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step5.js"));
            sw.WriteLine("update(5, 'Scanning the collected usage events...');");
            sw.Close();

            System.Threading.Thread.Sleep(2000);

            // Check event log 
            int defaultPeriod = 24; // hours
            string eventsPeriod = GlobalSettings.Get("CardioLog", "DefaultEventsPeriod");
            // An empty or missing setting keeps the 24 hour default; a non-numeric value throws
            // and surfaces as a wizard error.
            if(eventsPeriod != null && eventsPeriod != "")
            {
               defaultPeriod = System.Convert.ToInt32(eventsPeriod);
            }
            
            DateTime today = DateTime.Now;
            DateTime startDate = today.AddHours(-1 * defaultPeriod);

            // Zero processed events means either nothing was tracked or the tracked URLs did not
            // match; the temporary events table tells the two cases apart below.
            long count = EventLog.Count(startDate, "", "tab_event_log", false);
            if(count == 0)
            {
                // Looks at up to 50 raw tracked URLs only, enough to show examples of a mismatch.
                DataSet ds = EventLog.TempEventsDataset(50, true, "Url");
                if(ds.Tables[0].Rows.Count > 0)
                {
                    ArrayList protocolMismatch = new ArrayList();
                    ArrayList domainMismatch = new ArrayList();

                    StringBuilder ProtocolResult = new StringBuilder();
                    StringBuilder DomainResult = new StringBuilder();

                    string SpUrl = string.Empty;
                    // Takes the first site under the first root child as the reference URL; an
                    // empty tree throws here.
                    SpUrl = ((SharePointItem)((SharePointItem)Util.SPManager.Root.Children[0]).Children[0]).Url;
                                        
                    Match m1 = Regex.Match(SpUrl, @"(^http[s]*://)([^/]+)");
                    string SpProtocol = m1.Groups[1].ToString();
                    string SpDomain = m1.Groups[2].ToString();

                    DataRow[] urls = ds.Tables[0].Select();
                    if(urls.Length > 0)
                    {
                        foreach(DataRow row in urls)
                        {
                            // Check protocol 
                            m1 = Regex.Match(row["Url"].ToString(), @"(^http[s]*://)([^/]+)");
                            string rowProtocol = m1.Groups[1].ToString();
                            string rowProtocolDomain = m1.Groups[2].ToString();

                            if(rowProtocol != SpProtocol)
                            {
                                // Each list keeps at most five examples to keep the warning short.
                                if(protocolMismatch.Count < 5)
                                {
                                    protocolMismatch.Add(row["Url"].ToString());
                                    ProtocolResult.Append("<br/>" + Server.HtmlEncode(row["Url"].ToString()));
                                }
                            }
                            if(rowProtocolDomain != SpDomain)
                            {
                                if(domainMismatch.Count < 5)
                                {
                                    domainMismatch.Add(row["Url"].ToString());
                                    DomainResult.Append("<br/>" + Server.HtmlEncode(row["Url"].ToString()));
                                }
                            }
                            if(protocolMismatch.Count == 5 && domainMismatch.Count == 5)
                            {
                                break;
                            }
                        }
                    }

                    // Tells the wizard which troubleshooting panel to open next to the error.
                    m_TroubleshootSection = "divTroubleshootEvents";
                    
                    StringBuilder TroubleshootEventsDiv = new StringBuilder();                    
                    TroubleshootEventsDiv.Append("Warning: No events were processed.<br/>");

                    TroubleshootEventsDiv.Append("<span class='wizText'>" +
                    "The URLs for the usage events collected by the tracking agent do not match the URLs registered by the SharePoint 2007 Adaptor.\r\n                    " +
                    "<br/><br/>" +
                    "The SharePoint 2007 Adaptor website URL is <b>" + Server.HtmlEncode(SpUrl) + "</b>." +
                    "</span>");

                    if(protocolMismatch.Count > 0)
                    {
                        TroubleshootEventsDiv.Append("<span class='wizText'><br/><br/>Protocol Mismatch:" + ProtocolResult.ToString() + "</span>");
                    }
                    if(domainMismatch.Count > 0)
                    {
                        TroubleshootEventsDiv.Append("<span class='wizText'><br/><br/>Domain/Port Mismatch:" + DomainResult.ToString() + "</span>");
                    }
                    
                    TroubleshootEventsDiv.Append("<span class='wizText'><br/><br/>Click <b>Next</b> to finish and then go to <b>General Administration</b> to create <b>URL Mappings</b> for the above mismatches. " +
                    "<br>See the <a class='wizLink' target='_blank' href='http://www.support-portal.example/downloads/CardioLog-Lite-Admin-Guide.pdf'>CardioLog Lite Administrator Guide</a> for instructions.</span>");
                    // Mismatched URLs are recoverable through URL mappings, so the user may still
                    // finish.
                    enableNextButton=true;

                    // Thrown so that Page_Load's catch restores the schedule, restarts the service
                    // and shows this text.
                    throw new ApplicationException(TroubleshootEventsDiv.ToString());
                }
                else
                {
                    m_TroubleshootSection = "";
                    // No raw events either, so tracking itself is not working; Next stays
                    // disabled.
                    throw new ApplicationException("No events were collected. <span class='wizText'>Go back to <a class='wizLink' href='/CardioLogLite/Configuration/Step2.aspx'>Step 2</a> - to configure the SharePoint 2007 Tracking Agent.</span>"); 
                }   
            }

            // Output status messages to the status file
            sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step5.js"));
            sw.WriteLine("update(5, 'Configuring the Usage Data Processing service schedule type back to Hourly...');");
            sw.Close();
            
            // Change the schedule type of the Maintenance job back to its original schedule
            System.Threading.Thread.Sleep(2000);
            // Puts back the schedule captured at page load after the one-off interval run.
            ChangeServiceScheduleType("Maintenance", m_OrigScheduleType, m_OrigMiliseconds);

            // Output status messages to the status file
            sw = File.CreateText(Server.MapPath("/CardioLogLite/Configuration/status_step5.js"));
            sw.WriteLine("update(5, 'Restarting the CardioLog Lite Scheduling Service...');");
            sw.Close();

            // Stop the service and start it again to apply the change in schedule
            System.Threading.Thread.Sleep(2000);
            restartService(serviceName);
        }

        /// <summary>
        /// Shows the status label that matches the given status and hides the others.
        ///</summary>
        private void displayStatusDiv(string statusDiv)
        {
            LblError.Style["display"] = (statusDiv == "error" ? "block" : "none");                       
            LblWarning.Style["display"] = (statusDiv == "warning" ? "block" : "none");                       
            LblSuccess.Style["display"] = (statusDiv == "success" ? "block" : "none");                       
        }

        /// <summary>
        /// Completes the wizard and shows the events report.
        ///</summary>
        private void done()
        {
            // Disable the installation wizard
            GlobalSettings.Set("Wizard", "LaunchWizard", "0");                
            
            // Throws if CardioLogRoot is missing from appSettings; the value is expected to end
            // with a slash.
            string cloRoot = System.Configuration.ConfigurationManager.AppSettings["CardioLogRoot"].ToString();
            string eventsReportUrl = cloRoot + "Data/EventsViewer.aspx";
            EventsReportUrl        = eventsReportUrl;
            eventsFrame.Attributes.Add("src", EventsReportUrl);
            phEvents.Visible       = true;

            DateTime today = DateTime.Now;
            DateTime nextHour = today.AddHours(1);
            // Rounds down to the start of the next hour; at 14:37 it gives 15:37 minus 37 minutes,
            // which is 15:00.
            DateTime msgStart = nextHour.AddMinutes(-today.Minute);
            
            displayStatusDiv("success");                
            LblSuccess.InnerHtml = "Congratulations! You have completed the configuration of CardioLog Lite. <br>" + 
                                   "Reports will be available in the next rounded hour - at " + msgStart.ToShortTimeString() + ".";
                                    
        }                           

            
        /// <remarks>
        /// This method is used for changing the schedule type of CL services 
        /// </remarks>
        void ChangeServiceScheduleType(string serviceName, int scheduleType, long milliseconds)
        {
            try
            {
                int handlerID = Handlers.GetHandlerIDByName(serviceName);
                HandlersInstances handlerInstances = new HandlersInstances(handlerID);
	            handlerInstances.ScheduleType = scheduleType;
	            handlerInstances.Miliseconds = milliseconds;
	            handlerInstances.Update();
            }
            catch(Exception ex)
            {
                throw new ApplicationException("Failed to change service schedule type. <br>Server Response: " + ex.Message 
                                                    + "<br>Verify that your user account is a local administrator on the CardioLog Lite server and that it has permissions to modify " +
                                                    "the following file: [CardioLog Lite Installation Directory]&#92;CardioLogScheduleServices&#92;Settings.config.");
            }
        }
        /// <remarks>
        /// This method restarts the Windows service.
        /// </remarks>        
        private void restartService(string serviceName)
        {
            try
            {
                bool result = SystemSettings.WinService.IsRunning(serviceName);
                // A service that is not running counts as already stopped so it is simply started.
                bool stopped = !result;
                
                if(result)
                {
                    stopped = SystemSettings.WinService.StopService(serviceName);
                }
                
                // If stopping fails the service is left as it was and no start is attempted.
                if (stopped)
                {
                    result = SystemSettings.WinService.StartService(serviceName);
                }
                // A stop or start that does not happen is reported, as the job would never run.
                if (!stopped || !result)
                {
                    throw new ApplicationException("The service did not " + (stopped ? "start." : "stop."));
                }
            }
            catch(Exception ex)
            {
                throw new ApplicationException("Failed to restart CardioLog Lite Scheduling Service. <br>Server Response: " + ex.Message
                                               + "<br><div style='color:black'>" + "Verify that your user account is a local administrator "
                                               + "on the CardioLog Lite server.</div>");
            }
        } 
          

        private void checkServiceLog(string logFileName)
        {
            string serviceError = "";
            bool isError = false;
	        string logData = String.Empty;

            string logFilesPath = new GlobalSettings("Maintenance", "LogFilesPath").Value.Trim();
            string logFilePath = logFilesPath + logFileName;

	        // Check if the log directory exists          
	        if(System.IO.Directory.Exists(logFilesPath))
	        {
		        if(System.IO.File.Exists(logFilePath))
		        {
			        using(StreamReader sr = System.IO.File.OpenText(logFilePath)) 
			        {
				        logData = sr.ReadToEnd();                     
			        }
			        if(logData != String.Empty)
			        {
				        int Index = logData.LastIndexOf(m_LogPrefix);
				        // LastIndexOf returns -1 when the prefix is absent; such a log is read whole.
				        string Line = logData.Substring(Math.Max(Index, 0));

				        int locTime = Line.IndexOf(m_LogTime);
				        int locMessage = Line.IndexOf(m_LogMessage);

				        // An entry with no Message label is treated as an error entry, and its
				        // text after the Error label is raised.
				        if(locMessage == -1)
				        {
					        locMessage = Line.IndexOf(m_LogError);
					        isError = true;
				        }

				        // The time lies between the end of the Time label and the start of the
				        // message label.
				        int timeLen = locMessage - (locTime + m_LogTime.Length);
				        // an entry without the time label before its message has no time
				        string serviceTime = (locTime == -1 || timeLen < 0) ? string.Empty : Line.Substring(locTime + m_LogTime.Length, timeLen).Trim();
				        // Uses the Message label length for both labels; the two labels have the
				        // same length, so this works for error entries too.
				        serviceError = Line.Substring(locMessage + m_LogMessage.Length);
                        

				        if(isError)
				        {
					        throw new ApplicationException(serviceError);
				        }
			        }                
		        } 
		        else 
		        {
                    throw new ApplicationException("CardioLog Lite Scheduling Service Log file (" + logFilePath + ") does not exist."); 
		        }              
	        }
	        else
	        {
                throw new ApplicationException("CardioLog Lite Scheduling Service Logs directory (" + logFilesPath + ") does not exist."); 
	        }			
        }
        
        /// <remarks>
        /// This method is used for checking if the job has been run successfully
        /// </remarks>
        private bool CheckServiceLastRun(string serviceComponentName)
        {
	        // Get Last run time from registry	
            GlobalSettings registryLastRun = new GlobalSettings(serviceComponentName, "LastRun");
	        // Only a run since this request started counts; an unparseable value throws.
	        if(registryLastRun != null && registryLastRun.Value.Trim() != null && registryLastRun.Value.Trim() != "")
	        {
		       DateTime lastRun = Util.convertToDate(registryLastRun.Value.Trim());
		       return lastRun >= m_StartTime;
	        }
	        return false;
        }

        ///<summary>
        /// This method checks 
        /// 1. if LastRun value was populated 
        /// 2. then reports last error, if any occurred
        /// for a specific CL scheduling service component (e.g. Maintenance, Backup)
        /// NOTE: Normally, it should be only 1 service running at a time.
        ///</summary>
        private void CheckServiceComponentStatus(string serviceComponentName)
        {
	        try
	        {
		        bool isFinished = CheckServiceLastRun(serviceComponentName);
		        // Polls every two seconds; it ends when LastRun is set or the service log reports an
		        // error, and fails a minute before the request's time (executionTimeout) is up, which
		        // the restart that follows may take (a stop and a start).
		        while(!isFinished)
		        {
			        checkServiceLog(serviceComponentName + ".log");
			        isFinished = CheckServiceLastRun(serviceComponentName);
			        System.Threading.Thread.Sleep(2000);
			        if(!isFinished && DateTime.Now.AddMinutes(1) > Context.Timestamp.AddSeconds(Server.ScriptTimeout))
			        {
				        throw new ApplicationException("The service did not finish a run in time.");
			        }
		        }
	        }
	        catch(Exception ex)
	        {
		        // Rewraps so only the message text reaches the wizard display.
		        throw new ApplicationException(ex.Message);
	        }
        }

        private string encodeJS(string value)
        {
            if(value == null) {
                return "";
            }
            // Backslashes are doubled first so the later replacements are not escaped twice.
            string jsenc = value.Replace("\\", "\\\\");
            // Double quotes become single quotes and all whitespace runs, including line breaks,
            // collapse to one space so the text stays on one JavaScript line.
            jsenc = Regex.Replace(Regex.Replace(jsenc, "\"", "\\\'"), "\\s+", " ");

            return jsenc;
        }
    }
