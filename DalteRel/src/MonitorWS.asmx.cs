/*
 * Builds an XML health report for the CardioLog scheduled services and event processing. GetStatus
 * concatenates a services section and an events section inside a timestamped root, then parses the
 * text with LoadXml. The services section reads each handler's log file, using the last entries'
 * time and message text to tell when it ran and whether it ended in an error. The events section
 * counts logged events per monitored source over a configurable window and compares the counts
 * with thresholds. Per-item methods set failure flags and comma-terminated name lists in instance
 * fields, which their callers read afterwards to choose each section's status and error text.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.IO;
using System.Text;
using CardioLog;
using CardioLog.API;

[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[WebService(Namespace = "http://tempuri.org/")]
public class MonitorWS : System.Web.Services.WebService
{
   /// <summary>
   /// Log entries are parsed as this prefix line, then the Time label with its time, then a Message
   /// or Error label with its text. All three labels are ten characters long, so the parsers can
   /// skip any label by the same offset.
   /// </summary>
   private string m_LogPrefix = "_____________________________________";
   private string m_LogTime = "Time    : ";
   private string m_LogMessage = "Message : ";
   private string m_LogError = "Error   : ";
   private string m_CardioLogDBConnectionString = string.Empty;
   private string m_LogFilesDirectory = string.Empty;
   /// <summary>
   /// Cleared whenever a service check fails, and never set back to true, so one failure marks the
   /// whole services section ERROR. m_ServiceState records whether the scheduling Windows service
   /// is running.
   /// </summary>
   private bool m_ServiceStatus = true;
   private bool m_ServiceState = true;
   /// <summary>
   /// Cleared by GetSourceStatus for any failing source. m_FailedSources collects failing urls,
   /// each followed by a comma, and GetEventsStatus removes the final comma before printing the
   /// list.
   /// </summary>
   private bool m_EventsStatus = true;
   private string m_FailedSources = string.Empty;
   /// <summary>
   /// Every place that clears m_ServiceStatus also appends a friendly name and a comma here. So
   /// whenever the status is false this list is non-empty, and trimming its last character always
   /// has a character to remove.
   /// </summary>
   private string m_FailedServices = string.Empty;

    public MonitorWS()
        : base()
    {
    }

    /// <summary>
    /// The services section is built first because it sets the log directory and the service flags.
    /// The timestamp is the server's local time in the current culture's format. Messages go inside
    /// CDATA sections and urls are escaped, because LoadXml throws on text that breaks the markup.
    /// </summary>
    [WebMethod]
    public XmlDocument GetStatus()
    {
        m_CardioLogDBConnectionString = CardioLog.API.Util.ConnectionString;

        StringBuilder builder = new StringBuilder();

        builder.Append("<cardiologStatus timestamp=\"" + DateTime.Now.ToString() + "\">");
        builder.Append(GetServiceStatus());
        builder.Append(GetEventsStatus());

        builder.Append("</cardiologStatus>");

        XmlDocument doc = new XmlDocument();
        doc.LoadXml(builder.ToString());
        return doc;
    }

    /// <summary>
    /// Starts from a default threshold of 1000 events over 24 hours, each overridden by its
    /// GlobalSettings value when that value is non-empty. A non-numeric value makes Convert.ToInt32
    /// throw, which is reported through the catch below. The default entry is checked first, then
    /// each monitored source with its own threshold and the shared period. The section status is
    /// read from m_EventsStatus afterwards.
    /// </summary>
    private string GetEventsStatus() 
    {
      StringBuilder sources = new StringBuilder();

      try
      {
         int defaultThreshold = 1000; // min processed events in period of hours

         string defValue = CardioLog.API.GlobalSettings.Get("CardioLog", "DefaultEventsThreshold");
         if (defValue != null && defValue != "")
         {
            defaultThreshold = Convert.ToInt32(defValue);
         }

         int hours = 24; // last 24 hours by default

         string hoursVal = CardioLog.API.GlobalSettings.Get("CardioLog", "DefaultEventsPeriod");
         if (hoursVal != null && hoursVal != "")
         {
            hours = Convert.ToInt32(hoursVal);
         }

         // The default entry has an empty url. Its threshold failures set m_EventsStatus without
         // adding to m_FailedSources, so when only this entry fails, the default-threshold message
         // below is chosen.
         sources.Append(GetSourceStatus("",defaultThreshold,hours));

         CardioLog.API.SystemSettings.MonitoredSources[] sourceArray = CardioLog.API.SystemSettings.MonitoredSources.All();

         foreach (CardioLog.API.SystemSettings.MonitoredSources monitoredSource in sourceArray)
         {
            sources.Append(GetSourceStatus(monitoredSource.Url,monitoredSource.Threshold,hours));            
         }

         string status;

         if (m_EventsStatus)
            status = "OK";
         else
            status = "ERROR";

         StringBuilder builder = new StringBuilder();
         builder.Append("<cardioLogEvents status=\"" + status + "\">");

         if (!m_EventsStatus)
         {
            string error = "";

            if (m_FailedSources != "")
            {
               // Drops the trailing comma from the failed list, so "a,b," prints as "a,b".
               error = "<error><![CDATA[Number of events processed in the last " + hours + " hours on " + m_FailedSources.Substring(0,m_FailedSources.Length-1) + " is less than the threshold]]></error>";
            }
            else
            {
               error = "<error><![CDATA[Number of events processed in the last " + hours + " hours is less than the default threshold (" + defaultThreshold + " events per 24 hours)]]></error>";
            }

            builder.Append(error);
         }

         builder.Append("<monitoredSources>");
         builder.Append(sources.ToString());
         builder.Append("</monitoredSources>");

         builder.Append("</cardioLogEvents>");

         return builder.ToString();
      }
      catch (Exception e)
      {
         // Any partial source output is discarded; the section then holds only the error and no
         // monitoredSources element.
         if (sources.Length > 0)
            sources.Remove(0, sources.Length);
         
         sources.Append("<cardioLogEvents status=\"ERROR\">");
         sources.Append("<error><![CDATA[Internal error catched in monitoring process: " + e.Message + "]]></error>");         
         sources.Append("</cardioLogEvents>");
         
         return sources.ToString();
      }
        
    }

   /// <summary>
   /// Counts events from now minus hours up to the query time. With hours 24, the window is the
   /// last day. Only the tab_event_log count with false is compared against the threshold. A count
   /// of 0 is always an error, even with threshold 0. Otherwise a count below the threshold is an
   /// error: threshold 1000 with count 250 gives ERROR. The temp and lost counts are only reported.
   /// </summary>
   private String GetSourceStatus(string url, int threshold, int hours)
   {
      string errorMessage = string.Empty;
      string status = "OK";
      StringBuilder source = new StringBuilder();

      try
      {     
         DateTime nowTime = DateTime.Now;         

         DateTime start = nowTime.AddHours(-hours);

         StringBuilder processedEvents = new StringBuilder();

         // Temp-table count, reported as tempEvents without any check.
         long count = EventLog.Count(start, url, "tab_temp_event_log", false);

         processedEvents.Append("<tempEvents count=\"" + count + "\"></tempEvents>");

         count = EventLog.Count(start, url, "tab_event_log", false);

         if (count == 0)
         {               
               m_EventsStatus = false;

               if (url != "")            
                  m_FailedSources = m_FailedSources + url + ",";

               errorMessage = "No events processed in the last " + hours + " hours";
               status = "ERROR";               
            
         }
         else
         {   
            if (count < threshold)
            {               
               m_EventsStatus = false;

               if (url != "")
               {
                  m_FailedSources = m_FailedSources + url + ",";
                  errorMessage = "Number of events processed (" + count + ") in the last " + hours + " hours on " + url + " is less than the threshold (" + threshold + ")";
               }
               else
               {
                  errorMessage = "Number of total events processed (" + count + ") in the last " + hours + " hours is less than the default threshold (" + threshold + " events per " + hours + " hours)";
               }

               status = "ERROR";
   
            }
                        
         }

         processedEvents.Append("<processedEvents count=\"" + count + "\"></processedEvents>");

         // The count taken with the flag set to true is reported as lostEvents; it does not affect
         // the status.
         count = EventLog.Count(start, url, "tab_event_log", true);

         processedEvents.Append("<lostEvents count=\"" + count + "\"></lostEvents>");

         // The url is escaped because it lands in an attribute value.
         source.Append("<source url=\"" + System.Security.SecurityElement.Escape(url) + "\" status=\"" + status + "\">");

         if (errorMessage != string.Empty)
            source.Append("<error><![CDATA[" + errorMessage + "]]></error>");

         source.Append(processedEvents.ToString());

         source.Append("</source>");

         return source.ToString();
      }
      catch (Exception e)
      {
         // Any exception marks the events section failed and adds the url, even when it is empty,
         // to the failed list.
         m_EventsStatus = false;
         m_FailedSources = m_FailedSources + url + ",";

         if (source.Length > 0)
            source.Remove(0, source.Length);
         
         source.Append("<source url=\"" + System.Security.SecurityElement.Escape(url) + "\" status=\"ERROR\">");
         source.Append("<error><![CDATA[Internal error in getting source events count: " + e.Message + "]]></error>");
         source.Append("</source>");
         
         return source.ToString();
      }
   }

   /// <summary>
   /// First records whether the scheduling service is running, then requires the log directory from
   /// the Maintenance setting to exist. Next it checks each handler instance and reads the
   /// scheduling service's own log. Last, it wraps the service elements in a section whose status
   /// comes from m_ServiceStatus. m_LogFilesDirectory must be set before GetServiceInternalStatus
   /// runs, because that method builds its log path from it.
   /// </summary>
   private string GetServiceStatus()
   {
      StringBuilder builder = new StringBuilder();

      try
      {

         m_ServiceState = CardioLog.API.SystemSettings.WinService.IsRunning(CardioLog.API.Util.GetSchedulingServiceName());         

         // Joined to log file names without a separator, so the setting must end with a path
         // separator.
         m_LogFilesDirectory = (new CardioLog.API.GlobalSettings("Maintenance", "LogFilesPath")).Value.Trim();

         if (System.IO.Directory.Exists(m_LogFilesDirectory))
         {         
            HandlersInstances[] handlerInstances = CardioLog.API.HandlersInstances.All();

            foreach (CardioLog.API.HandlersInstances hi in handlerInstances)
            {

                int handlerId = hi.HandlerId;

                CardioLog.API.Handlers handler = new CardioLog.API.Handlers(handlerId);

                string serviceName = handler.HandlerName;
                string serviceFriendlyName = handler.HandlerFriendlyName;
                int scheduleType = hi.ScheduleType;
                // Integer division drops the remainder: 90500 milliseconds gives 90 seconds.
                long seconds = hi.Miliseconds / 1000;
                string logFilePath = m_LogFilesDirectory + handler.LogFile;

                CardioLog.API.HandlersParams verboseValue = new CardioLog.API.HandlersParams(handlerId, "verbose");
                // Only the exact text "1" enables logging; anything else makes the service
                // unmonitorable.
                bool verbose = (verboseValue.Val == "1") ? true : false;

                bool serviceRun = false;

                // With no LastRun value, serviceRun stays false. A logging service whose last
                // entry is not an error is then reported as not run on schedule.
                CardioLog.API.GlobalSettings glbSettings = new CardioLog.API.GlobalSettings(serviceName, "LastRun");
                if (glbSettings != null && glbSettings.Value.Trim() != null && glbSettings.Value.Trim() != "")
                {
                    DateTime lastRun = CardioLog.API.Util.convertToDate(glbSettings.Value.Trim());
                    serviceRun = CardioLog.API.Util.DidServiceRun(scheduleType, seconds, lastRun);
                }

                // Only these six handler names produce a service element; other handlers are
                // skipped silently. The last three arguments are the log text that starts a run,
                // the text that ends one, and a warning text.
                switch (serviceName)
                {

                    case "Maintenance":
                        builder.Append(GetServiceStatus(serviceName, serviceFriendlyName, serviceRun, verbose, scheduleType, seconds, logFilePath, "Starting", "Finished", ""));
                        break;
                    case "OMAgent":
                        builder.Append(GetServiceStatus(serviceName, serviceFriendlyName, serviceRun, verbose, scheduleType, seconds, logFilePath, "Loading", "OMAgent run complete.", ""));
                        break;
                    case "ADAgent":
                        builder.Append(GetServiceStatus(serviceName, serviceFriendlyName, serviceRun, verbose, scheduleType, seconds, logFilePath, "Loading", "Done", ""));
                        break;
                    case "CategoryAgent":
                        builder.Append(GetServiceStatus(serviceName, serviceFriendlyName, serviceRun, verbose, scheduleType, seconds, logFilePath, "Loading from", "Persist finished.", "User:"));
                        break;
                    case "CardioLogScheduler":
                        builder.Append(GetServiceStatus(serviceName, serviceFriendlyName, serviceRun, verbose, scheduleType, seconds, logFilePath, "Start Scheduler", "End Scheduler", ""));
                        break;
                    case "OffsiteAgent":
                        builder.Append(GetServiceStatus(serviceName, serviceFriendlyName, serviceRun, verbose, scheduleType, seconds, logFilePath, "Offsite url is", "Done.", "No events to transfer."));
                        break;
                }
            }

            // Called inside the try, so a malformed scheduling-service log is reported through the
            // catch below.
            string serviceInternalError = GetServiceInternalStatus(CardioLog.API.Util.GetSchedulingServiceName());

            string status = (!m_ServiceStatus) ? "ERROR" : "OK";

            string state = (!m_ServiceState) ? "STOPPED" : "STARTED";

            StringBuilder doc = new StringBuilder();
            doc.Append("<cardiologServices status=\"" + status + "\" state=\"" + state + "\">");

            // An internal error in the scheduling service's log takes precedence over the list of
            // services that did not run.
            if (serviceInternalError != string.Empty)
                doc.Append("<error internal='1'><![CDATA[Internal error catched in CardioLog Scheduling Service: " + serviceInternalError + "]]></error>");
            else if (!m_ServiceStatus)
                doc.Append("<error internal='0'><![CDATA[" + m_FailedServices.Substring(0, m_FailedServices.Length - 1) + " did not run]]></error>");

            doc.Append("<services>");
            doc.Append(builder.ToString());
            doc.Append("</services></cardiologServices>");

            return doc.ToString();
         }
         else
         {
            // Without a log directory, the section has no state attribute and an empty services
            // list.
            builder.Append("<cardiologServices status=\"ERROR\">");
            builder.Append("<error internal='1'><![CDATA[Service log file path " + m_LogFilesDirectory + " does not exist]]></error>");
            builder.Append("<services/></cardiologServices>");
            return builder.ToString();
         }
      }
      catch (Exception e)
      {
         // Discards any service elements already built and replaces the whole section with one
         // internal error.
         if (builder.Length > 0)
            builder.Remove(0, builder.Length);
         
         builder.Append("<cardiologServices status=\"ERROR\">");
         builder.Append("<error internal='1'><![CDATA[Internal error catched in monitoring process: " + e.Message + "]]></error>");         
         builder.Append("<services/></cardiologServices>");

         return builder.ToString();
      }
   }

   /// <summary>
   /// Turns one handler's settings and log file into a service element. An unmatched schedule type
   /// leaves scheduledType empty. With logging off, the log is not read and the service is marked
   /// failed. Otherwise the last start marker gives the run's start time. The last entry gives its
   /// end time and shows whether the run ended in an error. A missing file or marker throws and is
   /// reported as a log-reading error.
   /// </summary>
   private string GetServiceStatus(string serviceName, string serviceFriendlyName, bool serviceRun, bool verbose, int scheduleType, long seconds, string logFilePath, string startMessage, string endMessage, string warningMessage)
   {
      string errorMessage = string.Empty;
      string status = "OK";
      string schdType = string.Empty;
      StringBuilder service = new StringBuilder();

      try
      {
         switch (scheduleType)
         {
            case (int)CardioLog.API.Handlers.enScheduleType.Interval:
               schdType = "Interval";
               break;
            case (int)CardioLog.API.Handlers.enScheduleType.Hour:
               schdType = "Hourly";
               break;
            case (int)CardioLog.API.Handlers.enScheduleType.Day:
               schdType = "Daily";
               break;
            case (int)CardioLog.API.Handlers.enScheduleType.Week:
               schdType = "Weekly";
               break;
            case (int)CardioLog.API.Handlers.enScheduleType.Month:
               schdType = "Monthly";
               break;
            case (int)CardioLog.API.Handlers.enScheduleType.Year:
               schdType = "Yearly";
               break;
         }

         if (!verbose)
         {
            service.Append("<service id=\"" + serviceName + "\" status=\"ERROR\" scheduledType=\"" + schdType + "\"  timeOffset=\"" + seconds.ToString() + "\" >");
            service.Append("<error><![CDATA[Enable Logging is off, cannot monitor service]]></error>");
            service.Append("<lastRun/></service>");

            m_ServiceStatus = false;
            m_FailedServices = m_FailedServices + serviceFriendlyName + ",";
         }
         else
         {
            string lastRun = "";

            string log;

            using (StreamReader inFile = File.OpenText(logFilePath))
            {
               log = inFile.ReadToEnd();
            }

            // Example: for a log ending in "Time    : T1", newline, "Message : Starting",
            // LastIndexOf("Starting") minus ten lands on the Message label. The text before it
            // ends with the Time label, and skipping that label leaves "T1". If the start marker
            // is absent, the index becomes -11 and Substring throws.
            int startIndex = log.LastIndexOf(startMessage) - m_LogMessage.Length;

            string logBuffer = log.Substring(0, startIndex);

            startIndex = (logBuffer.LastIndexOf(m_LogTime)) + m_LogTime.Length;

            lastRun = logBuffer.Substring(startIndex).Trim();

            // Isolates the last entry. The text between its Time label and its Message or Error
            // label is the time it finished.
            startIndex = log.LastIndexOf(m_LogPrefix);

            logBuffer = log.Substring(startIndex);

            int logTimeIndex = logBuffer.IndexOf(m_LogTime);

            int logMessageIndex = logBuffer.IndexOf(m_LogMessage);

            bool firstLogError = false;
            // An entry without a Message label is taken to carry an Error label instead.
            if (logMessageIndex == -1)
            {
               logMessageIndex = logBuffer.IndexOf(m_LogError);
               firstLogError = true;
            }
            
            int lastRunEndLength = logMessageIndex - (logTimeIndex + m_LogTime.Length);
            string lastRunEnd = logBuffer.Substring(logTimeIndex + m_LogTime.Length, lastRunEndLength).Trim();
            // The message offset also fits the Error label, because both labels are ten characters
            // long.
            warningMessage = logBuffer.Substring(logMessageIndex + m_LogMessage.Length);

            // An error entry takes precedence over the schedule check and clears the end time.
            if (firstLogError)
            {
               status = "ERROR";
               errorMessage = logBuffer.Substring(logMessageIndex + m_LogError.Length);
               lastRunEnd = "";

               m_ServiceStatus = false;
               m_FailedServices = m_FailedServices + serviceFriendlyName + ",";
            }
            else if (!serviceRun)
            {
               status = "ERROR";
               errorMessage = serviceFriendlyName + " did not run as scheduled";

               m_ServiceStatus = false;
               m_FailedServices = m_FailedServices + serviceFriendlyName + ",";
            }

            service.Append("<service id=\"" + serviceName + "\" status=\"" + status + "\" scheduledType=\"" + schdType + "\"  timeOffset=\"" + seconds.ToString() + "\" >");
            service.Append("<lastRun start=\"" + lastRun + "\" end=\"" + lastRunEnd + "\" ></lastRun>");

            if (errorMessage != string.Empty)
               service.Append("<error><![CDATA[" + errorMessage + "]]></error>");

            service.Append("</service>");
         }

        return service.ToString();
      }
      catch (Exception)
      {
         m_ServiceStatus = false;
         m_FailedServices = m_FailedServices + serviceFriendlyName + ",";

         if (service.Length > 0)
            service.Remove(0, service.Length);
         
         service.Append("<service id=\"" + serviceName + "\" status=\"ERROR\" scheduledType=\"" + schdType + "\"  timeOffset=\"" + seconds.ToString() + "\" >");
         service.Append("<error><![CDATA[Error reading log file, please see " + logFilePath + " for details]]></error>");
         service.Append("<lastRun/></service>");
         return service.ToString();
      }
   }

   /// <summary>
   /// Reads CardioLogServices.log in the log directory. It returns the text of the last entry only
   /// when that entry carries the Error label. It returns an empty string when the file is missing
   /// or empty, or when the last entry is a normal message. Exceptions are not caught here and
   /// surface in the caller's catch.
   /// </summary>
   private string GetServiceInternalStatus(string serviceName)
   {
       string logMessage = "";
       bool firstLogError = false;
       string log = string.Empty;
       string logFilePath = m_LogFilesDirectory + "CardioLogServices.log";

       // Verify if service log exists
       if (System.IO.File.Exists(logFilePath))
       {
           //Open the File.
           using (StreamReader reader = File.OpenText(logFilePath))
           {
               //Read it....
               log = reader.ReadToEnd();
           }

           if (log != string.Empty)
           {
              // A log without the entry prefix yields -1 here, and Substring(-1) then throws
              // ArgumentOutOfRangeException.
              int prefixIndex = log.LastIndexOf(m_LogPrefix);

              string logBuffer = log.Substring(prefixIndex);

              int logTimeIndex = logBuffer.IndexOf(m_LogTime);

              int logMessageIndex = logBuffer.IndexOf(m_LogMessage);      
              
              if (logMessageIndex == -1)
              {
                  logMessageIndex = logBuffer.IndexOf(m_LogError);
                  firstLogError = true;
              }

              int lastRunEndLength = logMessageIndex - (logTimeIndex + m_LogTime.Length);
              string lastRunEnd = logBuffer.Substring(logTimeIndex + m_LogTime.Length, lastRunEndLength).Trim();
              // Offset by the Message label length, which equals the Error label length, so it
              // fits either label.
              logMessage = logBuffer.Substring(logMessageIndex + m_LogMessage.Length);

              if (firstLogError)
                return logMessage;
           }
       }

       return string.Empty;
   }

   public enum LogLevelTypes : int
   {
      Basic = 0,
      Extended = 1,      
   }
}
