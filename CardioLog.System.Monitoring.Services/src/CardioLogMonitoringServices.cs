/*
 * Runs a Windows service that polls a monitoring URL for an XML status report, checks that the
 * schedule service is running, and e-mails HTML alerts about failed service components and
 * monitored sources, logging each step to a file. OnStart reads the log directory, the SMTP
 * settings of the "CardioLogScheduler" handler and the schedule settings from the app config, then
 * creates a Timer. Each TimerElapsed call runs ActivateService and re-arms the timer for the next
 * schedule boundary from CalculateNextTimeInterval. TimerWait splits waits longer than a Timer
 * allows across several wakes, using m_WaitLeft. If OnStart fails, no timer is created and the
 * service keeps running without making any checks.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Configuration;
using System.Threading;
using System.Text;
using System.Xml;
using System.Web;
using CardioLog.API;
using CardioLog.API.SystemSettings;

namespace CardioLog.Services
{
	/// <summary>
	/// ServiceBase.Run calls OnStart and OnStop on service control commands, while timer callbacks
	/// run on thread-pool threads and read the fields set in OnStart.
	/// </summary>
	public class CardioLogMonitoringServices : System.ServiceProcess.ServiceBase
	{
		private System.Windows.Forms.DataGrid dataGrid1;
		private System.ComponentModel.IContainer components;
		private System.Threading.Timer m_Timer;
				
		private string m_LogFilesDirectory=string.Empty;
		private string m_MonitorWebServiceUrl=string.Empty;
		private string m_SMTPMailServer=string.Empty;
		private string m_SMTPUser=string.Empty;
		private string m_SMTPPassword=string.Empty;
		private string m_SMTPRecipients=string.Empty;

		/// <summary>
		/// Default web request timeout in milliseconds (14400000 ms is 4 hours), replaced by the
		/// handler's "webRequestTimeout" parameter when that is present.
		/// </summary>
		private int m_Timeout = 14400000;
		/// <summary>
		/// Holds a TimerType value as an int, read from the "scheduleType" app setting; any value
		/// outside the enum makes CalculateNextTimeInterval return Int64.MaxValue.
		/// </summary>
		private int m_ScheduleType = (int)TimerType.Daily;
		/// <summary>
		/// For Interval schedules this is the gap between runs; for the other types it is an offset
		/// added to the computed boundary. With this default, a Daily run falls 30600000 ms (8.5
		/// hours) after midnight, at 08:30. It is also passed as the Timer period.
		/// </summary>
		private long m_Miliseconds=30600000;
		/// <summary>
		/// Part of a long wait that is not yet covered by the Timer's current due time;
		/// TimerElapsed only re-arms while it is above zero.
		/// </summary>
		private long m_WaitLeft;
		private string m_From = "CardioLog_Services@alerts.example"; 
		/// <summary>
		/// Both alert flags start true and are reloaded from global settings at the start of each
		/// run.
		/// </summary>
		private bool m_AlertServices = true;
		private bool m_AlertEvents = true;

		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new CardioLogMonitoringServices() };
			// Blocks until the service stops.
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		#region Service Methods

		/// <summary>
		/// Constructor of CardioLogMonitoringServices class
		/// </summary>
		public CardioLogMonitoringServices()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (m_Timer != null)
				{
					m_Timer.Dispose();
					// Setting the field to null makes a callback that is already running skip its
					// Change calls, so it does not re-arm a disposed timer.
					m_Timer = null;
				} 
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			// The designer's grid is never shown; Mono's Windows Forms need an X display, which a service here has none.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
			this.dataGrid1 = new System.Windows.Forms.DataGrid();
			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).BeginInit();
			// 
			// dataGrid1
			// 
			this.dataGrid1.DataMember = "";
			this.dataGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGrid1.Location = new System.Drawing.Point(17, 17);
			this.dataGrid1.Name = "dataGrid1";
			this.dataGrid1.TabIndex = 0;
			}
			// 
			// CardioLogMonitoringServices
			// 
			this.ServiceName = "CardioLogSystemMonitoringServices";
		}
		#endregion
		#region Start Method

		/// <summary>
		/// Activated when the CardioLog Monitoring Service is started
		/// </summary>
		protected override void OnStart(string[] args)
		{
			// Used only in the subject of the start-failure e-mail.
			string serviceName = string.Empty;

			// Get schedule path and edition
			string currentDir = Assembly.GetExecutingAssembly().Location;
			// Strips the file name, so for an assembly at X\Monitor\svc.exe currentDir becomes
			// X\Monitor and targetDir becomes X, giving a scheduleDir of
			// X\CardioLogScheduleServices.
			currentDir = currentDir.Substring(0,currentDir.LastIndexOf(Path.DirectorySeparatorChar));
			string targetDir = currentDir.Substring(0,currentDir.LastIndexOf(Path.DirectorySeparatorChar));
			string scheduleDir = targetDir + "\\CardioLogScheduleServices";

			string edition = Util.GetEditionFromTargetDir(targetDir);
			if (edition == "Edition Lite")
			{
				serviceName = "CardioLog Lite Diagnostics Service";
			}
			else
			{
                serviceName = "CardioLog Diagnostics Service";
			}
			
			// Get logs directory
			try
			{
				m_LogFilesDirectory = new GlobalSettings("Maintenance","LogFilesPath").Value.Trim();
			}
			catch (Exception)
			{
				// This fallback ends with a separator, which WriteToLog needs because it appends
				// the file name directly.
				m_LogFilesDirectory = currentDir + "\\Logs\\";
			}
			// The directory is created before the first WriteToLog call so that entries go to the
			// file. An exception here is outside any try, so OnStart itself fails.
			if (Directory.Exists(m_LogFilesDirectory)==false)
			{
				Directory.CreateDirectory(m_LogFilesDirectory);
			}

			WriteToLog("Started", false);
		
			// Create new timer
			try 
			{
				string scheduleSettingsPath = scheduleDir + "\\Settings.config";
				// Only the file's existence is checked here; the SMTP values are read from the
				// scheduler handler's parameters, not from this file.
				if (File.Exists(scheduleSettingsPath)==true)
				{
					int schedulerHandlerID = Handlers.GetHandlerIDByName("CardioLogScheduler");
					
					m_SMTPMailServer = HandlersParams.Get(schedulerHandlerID, "SMTPMailServer");
					// The mail server and the recipients are required, while the user and password
					// may be empty.
					if(m_SMTPMailServer==null || m_SMTPMailServer=="")
						throw new ApplicationException("SMTP mail server is not configured");

					m_SMTPUser=HandlersParams.Get(schedulerHandlerID, "SMTPUser");
					m_SMTPPassword=HandlersParams.Get(schedulerHandlerID, "SMTPPassword");                    

					m_SMTPRecipients=HandlersParams.Get(schedulerHandlerID, "SMTPRecipients");
					if(m_SMTPRecipients==null || m_SMTPRecipients=="")
						throw new ApplicationException("SMTP administrator e-mail address is not configured");

					string timeoutValue = HandlersParams.Get(schedulerHandlerID, "webRequestTimeout");
					// A missing parameter gives 4 hours. A non-numeric value throws, the outer
					// catch handles it, and no timer is created.
					m_Timeout = Convert.ToInt32(timeoutValue==null ? "14400000" : timeoutValue);
	
					// A missing or empty app setting keeps the field's default; a non-numeric
					// value throws into the outer catch.
					if (System.Configuration.ConfigurationSettings.AppSettings["scheduleType"]!=null && System.Configuration.ConfigurationSettings.AppSettings["scheduleType"]!="")
					m_ScheduleType = Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["scheduleType"]);

					if (System.Configuration.ConfigurationSettings.AppSettings["miliseconds"]!=null && System.Configuration.ConfigurationSettings.AppSettings["miliseconds"]!="")
					m_Miliseconds = Convert.ToInt64(System.Configuration.ConfigurationSettings.AppSettings["miliseconds"]);

					// When this setting is absent the URL stays empty, so every run fails when it
					// creates the request and sends the internal-error e-mail instead.
					if (System.Configuration.ConfigurationSettings.AppSettings["monitorWebServiceUrl"]!=null && System.Configuration.ConfigurationSettings.AppSettings["monitorWebServiceUrl"]!="")
					m_MonitorWebServiceUrl = System.Configuration.ConfigurationSettings.AppSettings["monitorWebServiceUrl"];			
	
					// Passes this instance as the timer state so that the static CreateNewTimer
					// can call TimerWait and set m_WaitLeft.
					m_Timer=CreateNewTimer(m_ScheduleType, m_Miliseconds, new TimerCallback(TimerElapsed), this );
				}
				else
				{
					throw new ApplicationException("CardioLog Services settings file (" 
						+ scheduleSettingsPath + ") is missing");
				}
			}
			catch (Exception exc)
			{				
				try
				{
					WriteToLog("CardioLog Diagnostics Service failed to start.  (Exception: " + exc.Message + ")", true);
					// The mail uses whatever SMTP fields were loaded before the failure, which may
					// still be empty.
					Util.SendMail(m_SMTPMailServer, m_SMTPUser, m_SMTPPassword, m_From, m_SMTPRecipients, serviceName + " Error", "CardioLog Diagnostics Service failed to start (error message: " + exc.Message + "), Please contact your system administrator.", MessageType.Normal);
				}
				catch(Exception exc2)
				{
					// The nested catch keeps a failed alert e-mail from escaping OnStart.
					WriteToLog("Failed to send an email alert to the system administrator. (Exception: " + exc2.ToString() + ")", true);
				}
			}
		}

		#endregion

		#region WriteToLog
		/// <summary>
		/// Appends a new entry to the log of the CardioLog Monitoring Service
		/// </summary>
		/// <param name="message">The string that holds the new entry</param> 
		/// <param name="isError">Determines whether the new entry represents an error</param> 
		public void WriteToLog(string message, bool isError)
		{
			try
			{
				// m_LogFilesDirectory must end with a separator: a configured path of C:\Logs
				// would produce C:\LogsCardioLogSystemMonitoringServices.log.
				string logFilePath = m_LogFilesDirectory + "CardioLogSystemMonitoringServices.log";
				// A new file logger is created on every call; nothing is cached between entries.
				CardioLog.API.ErrorLoggers.IErrorLogger myErrorLogger = new CardioLog.API.ErrorLoggers.ErrorLoggerToFile(logFilePath);
				if (isError==true) 
					myErrorLogger.LogError(message);
				else
					myErrorLogger.LogInfo(message);
			}
			catch (Exception exc)
			{
				// Log the error into the event log
				System.Diagnostics.EventLog myEventLog = new System.Diagnostics.EventLog("Application");
				myEventLog.Source = "CardioLogSystemMonitoringServices";
				// The message and the logging exception are written as two separate entries in the
				// Application event log.
				myEventLog.WriteEntry(message);
				myEventLog.WriteEntry(exc.ToString());
				myEventLog.Close();
			}
		}
		#endregion

		#region Activate Methods

		/// <summary>
		/// Runs one check. The services section mails its alerts first, then the events section
		/// reuses the same builders to send a second, separate mail, and any exception ends the run
		/// in the outer catch.
		/// </summary>
		protected void ActivateService()
		{
			StringBuilder bodyAlertSites = new StringBuilder();
			StringBuilder messageAlertSites = new StringBuilder();

			try
			{
				// Use the WebResponse object to send the packet and receive the response
				HttpWebRequest  webRequest = (HttpWebRequest)WebRequest.Create(m_MonitorWebServiceUrl);
				webRequest.Credentials = CredentialCache.DefaultCredentials;
				webRequest.Accept = "text/xml";
				webRequest.Timeout = m_Timeout;
				// GetResponse throws a WebException when the request fails or returns an error
				// status, which sends the run to the outer catch.
				HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
				StreamReader reader = new StreamReader(webResponse.GetResponseStream());
				XmlDocument xmlResponse = new XmlDocument();
				// With no resolver, the parser does not fetch external DTDs or entities that the
				// response refers to.
				xmlResponse.XmlResolver = null;
				// The body is HTML-decoded before parsing, so XML returned in escaped form
				// (&lt;root&gt;) becomes markup.
				try
				{
					xmlResponse.LoadXml(WebUtility.HtmlDecode(reader.ReadToEnd()));
				}
				finally
				{
					// The finally closes the response even when parsing throws.
					webResponse.Close();
				}
				XmlNode xmlRoot = xmlResponse.DocumentElement;

				try
				{
					// Only a value of 1 turns an alert on. If a value is not numeric, the flags
					// keep their last values; when the second read fails, the first flag has
					// already been updated.
					m_AlertServices = (Convert.ToInt32((new CardioLog.API.GlobalSettings("CardioLog", "AlertServices").Value))==1);
					m_AlertEvents = (Convert.ToInt32((new CardioLog.API.GlobalSettings("CardioLog", "AlertEvents").Value))==1);
				}
				catch (Exception)
				{
					WriteToLog("Failed to load alert settings", true);
				}

				if(m_AlertServices)
				{
					// Check the CardioLog Schedule Service
					bool isScheduleServiceRunning = WinService.IsRunning(Util.GetSchedulingServiceName());
					if(!isScheduleServiceRunning)
					{
						bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>The CardioLog Schedule Service is stopped.<br />");
						bodyAlertSites.Append("--------------------</div/><br/>");
						messageAlertSites.AppendLine("The CardioLog Schedule Service is stopped.");
					}

					XmlNode xmlServices = xmlRoot.SelectSingleNode("cardiologServices");
					// The report must contain a cardiologServices element with a status attribute;
					// if either is missing, the run throws into the outer catch.
					string cardioLogServicesStatus = xmlServices.Attributes["status"].Value;
					if (cardioLogServicesStatus!="OK")
					{
						XmlNode xmlNodeServiceErr = xmlServices.SelectSingleNode("error");
						// Per-component details are gathered only when the overall status is not
						// OK and an error element exists.
						if (xmlNodeServiceErr!=null)
						{
							// Create a custom email message
							bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>" + xmlNodeServiceErr.InnerText + "<br />");
							bodyAlertSites.Append("--------------------</div/><br/>");
							messageAlertSites.AppendLine(xmlNodeServiceErr.InnerText);
						
							// Check the services component
							HandlersInstances [] myHandlerInstances = HandlersInstances.All();
							foreach (HandlersInstances handlerInstance in myHandlerInstances)
							{
								string serviceName = Handlers.GetHandlerNameByID(handlerInstance.HandlerId);
								string serviceFriendlyName = Handlers.GetHandlerFriendlyNameByID(handlerInstance.HandlerId);
								// Finds any service element in the report whose id equals the
								// handler name; components with no element are skipped.
								XmlNode xmlNodeService = xmlRoot.SelectSingleNode("//service[@id=\"" + serviceName + "\"]");

								if(xmlNodeService!=null)
								{
									xmlNodeServiceErr = xmlNodeService.SelectSingleNode("error");
									if (xmlNodeServiceErr!=null)
									{
										bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>Service component '" + serviceFriendlyName + "' failed with error message: <br /><i>" + xmlNodeServiceErr.InnerText + "</i><br/>");
										bodyAlertSites.Append("--------------------</div/><br/>");
										messageAlertSites.AppendLine("Service component " + serviceFriendlyName + " failed with error message: " + xmlNodeServiceErr.InnerText);
									}
								}
							}
						}         
					}

					// Send email to the administrator
					if(bodyAlertSites.Length!=0)
					{
						// The report URL is appended so the recipient can open the raw XML.
						bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>View in Xml format: " + m_MonitorWebServiceUrl + "</div>");
						Util.SendMail(m_SMTPMailServer, m_SMTPUser, m_SMTPPassword, m_From, m_SMTPRecipients, Util.GetMonitoringServiceName() + " Alert", bodyAlertSites.ToString(), MessageType.HTML);
						StringBuilder alert = new StringBuilder();
						alert.AppendLine("Services alert email sent to " + m_SMTPRecipients + ".");
						alert.AppendLine("Email content: " + messageAlertSites.ToString());
						WriteToLog(alert.ToString(), false);
					}
				}

				// The builders are cleared because the services section may have filled them and
				// already sent them.
				if(m_AlertEvents)
				{
					// Reset variables
					if(bodyAlertSites.Length>0)
						bodyAlertSites.Remove(0, bodyAlertSites.Length);
					if(messageAlertSites.Length>0)
						messageAlertSites.Remove(0, messageAlertSites.Length);

					// Get node for all events
					XmlNode xmlNodeAllEvents = xmlRoot.SelectSingleNode("//source[@url='']");
					// The source whose url attribute is empty is the total across all monitored
					// sites. Its processedEvents, tempEvents and lostEvents children must exist,
					// or the run throws.
					if (xmlNodeAllEvents!=null)
					{
						string allEventsStatus = xmlNodeAllEvents.Attributes["status"].Value;
						if (allEventsStatus!="OK")
						{
							XmlNode xmlNodeAllEventsErr = xmlNodeAllEvents.SelectSingleNode("error");
							if (xmlNodeAllEventsErr!=null)
							{
								string processedCount = xmlNodeAllEvents.SelectSingleNode("processedEvents").Attributes["count"].Value;
								string tempCount = xmlNodeAllEvents.SelectSingleNode("tempEvents").Attributes["count"].Value;
								string lostCount = xmlNodeAllEvents.SelectSingleNode("lostEvents").Attributes["count"].Value;

								// Create a custom email message            
								bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>");
								bodyAlertSites.Append("All monitored sites: " + xmlNodeAllEventsErr.InnerText + "<br />");
								bodyAlertSites.Append("Number of processed events: " + processedCount + "<br />");
								bodyAlertSites.Append("Number of temp events: " + tempCount + "<br />");
								bodyAlertSites.Append("Number of lost events: " + lostCount + "<br />");
								bodyAlertSites.Append("--------------------<br/><br/>");

								messageAlertSites.AppendLine("All monitored sites: " + xmlNodeAllEventsErr.InnerText);
							}
						}
					}
					else
					{
						// Get node for all services
						XmlNode xmlServices = xmlRoot.SelectSingleNode("cardiologServices");
						// Without the total node, the events mail carries the services error
						// instead.
						XmlNode xmlNodeServiceErr = xmlServices.SelectSingleNode("error");
						if (xmlNodeServiceErr!=null)
						{
							// Create a custom email message            
							bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>" + xmlNodeServiceErr.InnerText + "<br />");
							bodyAlertSites.Append("--------------------</div/><br/>");
							messageAlertSites.AppendLine(xmlNodeServiceErr.InnerText);
						}
					}

					// Every configured source must have a matching source element with a status;
					// otherwise a null reference ends the run in the outer catch, and the events
					// alerts built so far are not sent.
					MonitoredSources[] all = MonitoredSources.All();
					foreach (MonitoredSources monitoredSource in all)
					{
						XmlNode xmlNodeMonitored = xmlRoot.SelectSingleNode("//source[@url=\"" + monitoredSource.Url + "\"]");
						string status = xmlNodeMonitored.Attributes["status"].Value;
						if (status!="OK")
						{
							XmlNode xmlNodeErr = xmlNodeMonitored.SelectSingleNode("error");
							if (xmlNodeErr!=null)
							{
								string serverErrMsg = xmlNodeErr.InnerText;

								// Create a custom email message
								bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>");
								bodyAlertSites.Append(monitoredSource.Title + " (" + monitoredSource.Url + ") <br/> Error: " + serverErrMsg + "<br />");
								bodyAlertSites.Append("--------------------<br/><br/>");

								messageAlertSites.AppendLine(monitoredSource.Title + " (" + monitoredSource.Url + ") Error: " + serverErrMsg);
							}
						}
					}

					// Send email to the administrator
					if(bodyAlertSites.Length!=0)
					{
						bodyAlertSites.Append("<div style='font-family:verdana;font-size:10pt'>View in Xml format: " + m_MonitorWebServiceUrl + "</div>");
						Util.SendMail(m_SMTPMailServer, m_SMTPUser, m_SMTPPassword, m_From, m_SMTPRecipients, Util.GetMonitoringServiceName() + " Alert", bodyAlertSites.ToString(), MessageType.HTML);
						StringBuilder alert = new StringBuilder();
						alert.AppendLine("Events alert email sent to " + m_SMTPRecipients + ".");
						alert.AppendLine("Email content: " + messageAlertSites.ToString());
						WriteToLog(alert.ToString(), false);
					}
				}
			}
			catch (Exception exc)
			{
				try
				{
					// Only exc.Message reaches the log and the mail here; the nested catch logs a
					// failed send rather than throwing it.
					WriteToLog("Internal error in the CardioLog Monitoring Service. (Exception: " + exc.Message + ")", true);
					Util.SendMail(m_SMTPMailServer, m_SMTPUser, m_SMTPPassword, m_From, m_SMTPRecipients, Util.GetMonitoringServiceName() + " Error","<div style='font-family:verdana;font-size:10pt'>Internal error in the CardioLog Monitoring Service, please contact your system administrator:<br /><i>" + exc.Message + "</i></div>",MessageType.HTML);
				}
				catch(Exception exc2)
				{
					WriteToLog("Failed to send an email alert to the system administrator. (Exception: " + exc2.ToString() + ")", true);
				}
			}
		}
		#endregion

		#region Stop Method
		/// <summary>
		/// stops the CardioLog Monitoring Service
		/// </summary>
		protected override void OnStop()
		{
			// The timer is not stopped here; it is released in Dispose.
			WriteToLog("Stopped", false);
		}
		#endregion

		#region TimerElapsed
		/// <summary>
		/// called by the Timer, describes the action executed by the Scheduler when the Timer elapsed
		/// </summary>
		/// <param name="sender">the object representing the Scheduler service</param> 
		public void TimerElapsed(Object sender)
		{
			if (m_Timer != null)
			{
				// Disables the timer at once, so the period set at creation cannot start a second
				// run while this one is still working.
				m_Timer.Change(System.Threading.Timeout.Infinite, 0);
			}		
			// A wake before the whole wait is over (see TimerWait) only waits on.
			if (m_Timer != null && m_WaitLeft > 0)
			{
				// Arms the timer for the next part of the remaining wait, without running a check.
				m_Timer.Change(TimerWait(m_WaitLeft), m_Miliseconds);
				return;
			}
			try
			{
				ActivateService();
			}
			finally
			{
				// Re-arming happens in a finally, so the next run is scheduled even if
				// ActivateService throws. Interval schedules wait m_Miliseconds from the end of
				// this run, while the other types wait until the next boundary.
				if (m_Timer != null)
				{
					// execute the next ServiceStart in existing intervals
					m_Timer.Change(TimerWait(m_ScheduleType == (int)TimerType.Interval ? m_Miliseconds : CalculateNextTimeInterval((TimerType) m_ScheduleType,  m_Miliseconds)), m_Miliseconds);
				}
			}
		}

		/// <summary>
		/// returns the part of a wait that a Timer takes, at most 4294967294 ms (about 49.7 days, less than a
		/// yearly wait), and keeps the rest for the wakes after it; an unknown schedule type's Int64.MaxValue
		/// is returned whole
		/// </summary>
		private long TimerWait(long wait)
		{
			// The cap 4294967294 is the largest due time a Timer accepts. For a wait of
			// 5,000,000,000 ms, m_WaitLeft becomes 705,032,706 and 4,294,967,294 is returned; the
			// next wake then takes the remaining 705,032,706 and leaves 0.
			m_WaitLeft = wait == Int64.MaxValue ? 0 : wait - Math.Min(wait, 4294967294);
			return wait - m_WaitLeft;
		}

		#endregion

		#region CreateTimer
		/// <summary>
		/// creates a new Timer object with the time settings and the handlers List
		/// </summary>
		/// <param name="scheduleType">type of the schedule of the Timer</param> 
		/// <param name="miliseconds">interval between iterations</param> 
		/// <param name="activateMethod">the method that will be called when the Timer elapsed</param> 
		/// <param name="handler">the schedule handler reference</param> 
		private static System.Threading.Timer CreateNewTimer(int scheduleType, long miliseconds, System.Threading.TimerCallback activateMethod, object handler )
		{
			TimerType timerType = (TimerType) scheduleType;
			long dueTimeMilliseconds = 0;
			long periodMilliseconds = 0;			
			// TimerWait must run before the Timer starts, because it sets m_WaitLeft, which the
			// first callback reads. An Interval schedule gets 0 and fires at once.
			dueTimeMilliseconds = ((CardioLogMonitoringServices) handler).TimerWait(CalculateNextTimeInterval(timerType, miliseconds));
			
			periodMilliseconds = miliseconds;
			return new System.Threading.Timer(activateMethod, handler, dueTimeMilliseconds, periodMilliseconds);
		}
		#endregion

		#region CalculateNextTimeInterval
		/// <summary>
		/// calculates the interval from now until the first iteration
		/// </summary>
		/// <param name="timerType">type of the timer</param> 
		/// <param name="milliseconds">milliseconds to add to the calculated time</param> 
		private static long CalculateNextTimeInterval(TimerType timerType, long milliseconds)
		{
			// All boundaries use local time.
			DateTime nowTime = DateTime.Now;
			switch (timerType)
			{
				case TimerType.Interval:
					return 0;
				case TimerType.Hourly:
					DateTime nextHourlyTime = nowTime.AddHours(1);					
					// Rounds down to the start of the next hour: at 10:20 the boundary is 11:00,
					// plus the offset.
					nextHourlyTime = new DateTime(nextHourlyTime.Year, nextHourlyTime.Month, nextHourlyTime.Day, nextHourlyTime.Hour, 0, 0, 0);
					nextHourlyTime = nextHourlyTime.AddMilliseconds(milliseconds);
					 // Math.Max clamps a target that is already past to 0, so the timer fires
					 // immediately. The rounding of Convert.ToInt64 drops the fractional
					 // milliseconds.
					 return Convert.ToInt64(Math.Max((nextHourlyTime - nowTime).TotalMilliseconds, 0));
				case TimerType.Daily:
					DateTime nextDailyTime = nowTime.AddDays(1);
					// The offset is always measured from tomorrow's midnight. At 14:00 with a
					// 30600000 ms offset, the target is 08:30 tomorrow, which gives 66,600,000 ms;
					// even at 07:00, today's 08:30 is skipped.
					nextDailyTime = nextDailyTime.Date;
					nextDailyTime = nextDailyTime.AddMilliseconds(milliseconds);
					return Convert.ToInt64(Math.Max((nextDailyTime - nowTime).TotalMilliseconds, 0));
				case TimerType.Weekly:
					DateTime nextWeeklyTime = nowTime.AddDays(7);
					// Steps back to the Sunday of the week seven days ahead. From a Wednesday that
					// is the Sunday four days later; from a Sunday it is the Sunday seven days
					// later.
					nextWeeklyTime = nextWeeklyTime.Date.AddDays(-1 * (int) nextWeeklyTime.DayOfWeek).Date;
					nextWeeklyTime = nextWeeklyTime.AddMilliseconds(milliseconds);
					return Convert.ToInt64(Math.Max((nextWeeklyTime - nowTime).TotalMilliseconds, 0));
				case TimerType.Monthly:
					DateTime nextMonthlyTime = nowTime.AddMonths(1);					
					// Takes the first day of the next month; from 31 January, AddMonths gives the
					// end of February, and the result is 1 February.
					nextMonthlyTime = new DateTime(nextMonthlyTime.Year, nextMonthlyTime.Month, 1);
					nextMonthlyTime = nextMonthlyTime.AddMilliseconds(milliseconds);
					return Convert.ToInt64(Math.Max((nextMonthlyTime - nowTime).TotalMilliseconds, 0));
				case TimerType.Yearly:
					DateTime nextYearlyTime = nowTime.AddYears(1);
					// The wait to 1 January is longer than a Timer allows, which is why TimerWait
					// splits it.
					nextYearlyTime = new DateTime(nextYearlyTime.Year, 1, 1);
					nextYearlyTime = nextYearlyTime.AddMilliseconds(milliseconds);
					return Convert.ToInt64(Math.Max((nextYearlyTime - nowTime).TotalMilliseconds, 0));
				default:
					// TimerWait passes this value through unchanged.
					return Int64.MaxValue;
			}
		}

		#endregion

		#region TimerType
		/// <summary>
		/// Describes the type of the timer
		/// </summary>
		public enum TimerType
		{
			/// <summary>
			/// The numeric values are what the "scheduleType" app setting must contain.
			/// </summary>
			Interval = 0,
			Hourly = 1,
			Daily = 2,
			Weekly = 3,
			Monthly = 4,
			Yearly = 5

		}
		#endregion
	}
}
