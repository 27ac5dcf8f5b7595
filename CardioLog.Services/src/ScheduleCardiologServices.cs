/*
 * Runs as a Windows service that, on start, picks a log directory, reads mail settings from the
 * app config, then loads each stored handler instance's class from its DLL. Each handler gets its
 * parameters, its own log file and a System.Threading.Timer whose first due time comes from its
 * schedule type. Handlers hold a reference back to this service through LogService, and log paths
 * are looked up by service id in the shared handler array. A failed start is mailed and written to
 * the Application event log. Dispose disposes the handler timers. A companion installer registers
 * the service to start automatically under LocalSystem.
 */
using System;
using System.ServiceProcess;
using System.Configuration;
using System.Configuration.Install;
using CardioLog.Services.SystemServices;
using System.Reflection;
using System.Threading;
using CardioLog.API;
using CardioLog.API.ErrorLoggers;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace CardioLog.Services
{
	public class ScheduleCardiologServices : System.ServiceProcess.ServiceBase, IService
	{
		private System.Windows.Forms.DataGrid dataGrid1;
		/// <summary>
		/// One slot per stored handler instance, filled in order by BuildHandlersList. Slots after
		/// the last valid handler stay null, so every reader checks for null.
		/// </summary>
		private Handler[] m_HandlersList;
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Log directory that file names are appended to directly by getFullLogFilePath, so the
		/// value needs a trailing separator, as the fallback in OnStart has.
		/// </summary>
		private string m_LogFilesDirectory = string.Empty;

		private System.Collections.ArrayList timers;

		//Email configuration params
		private string m_SMTPMailServer = string.Empty;
		private string m_SMTPUser = string.Empty;
		private string m_SMTPPassword = string.Empty;
		private string m_SMTPRecipients = string.Empty;

		

	
		public ScheduleCardiologServices()
		{
			InitializeComponent();
		}

		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new ScheduleCardiologServices() };

			// Blocks until the service control manager stops the service.
			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			// The designer's grid is never shown; Mono's Windows Forms need an X display, which a service here has none.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
			this.dataGrid1 = new System.Windows.Forms.DataGrid();
			((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).BeginInit();
			this.dataGrid1.DataMember = "";
			this.dataGrid1.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dataGrid1.Location = new System.Drawing.Point(17, 17);
			this.dataGrid1.Name = "dataGrid1";
			this.dataGrid1.TabIndex = 0;
			}
			this.ServiceName = "CardioLogScheduleServices";
			if (this.dataGrid1 != null) ((System.ComponentModel.ISupportInitialize)(this.dataGrid1)).EndInit();

		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (m_HandlersList != null)
				{
					for (int i = 0; i < m_HandlersList.Length; i++)
					{
						if (m_HandlersList[i] != null)
						{
							if (m_HandlersList[i].HandlerTimer != null)
							{
								// Disposing the timer stops that handler's schedule; the slot is
								// cleared only when a timer existed.
								m_HandlersList[i].HandlerTimer.Dispose();
								m_HandlersList[i].HandlerTimer = null;
								m_HandlersList[i] = null;
							}
						}
					}
				}

				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Order matters here: the log directory must be set before the first WriteToLog, and the
		/// mail fields must be read before handlers load so that a failure mail can use them.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			String serviceName = String.Empty;
			string path = Assembly.GetExecutingAssembly().Location;
			// Takes the executable's folder, then its parent. For example, C:\App\Services\svc.exe
			// gives C:\App\Services as path and C:\App as targetDir, which decides the edition.
			// The service name only feeds the failure mail subject.
			path = path.Substring(0,path.LastIndexOf(Path.DirectorySeparatorChar));
			string targetDir = path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
			string edition = Util.GetEditionFromTargetDir(targetDir);
			if (edition == "Edition Lite")
			{
				serviceName = "CardioLog Lite Scheduling Service";
			}
			else
			{
				serviceName = "CardioLog Scheduling Service";
			}

			try
			{
				m_LogFilesDirectory = new GlobalSettings("Maintenance","LogFilesPath").Value.Trim();
			}
			catch(Exception)
			{
				// Any failure to read the setting falls back to a Logs folder beside the
				// executable.
				m_LogFilesDirectory = path + @"\Logs\";
			}
            
			if (!Directory.Exists(this.m_LogFilesDirectory))
			{
				Directory.CreateDirectory(m_LogFilesDirectory);
			}

			WriteToLog(-1, "Started", false);

			try
			{
				// Missing keys leave the fields as empty strings.
				if (ConfigurationSettings.AppSettings["SMTPMailServer"]!=null)
				{
					m_SMTPMailServer = ConfigurationSettings.AppSettings["SMTPMailServer"];
				}

				if (ConfigurationSettings.AppSettings["SMTPUser"]!=null)
				{
					m_SMTPUser = ConfigurationSettings.AppSettings["SMTPUser"];
				}

				if (ConfigurationSettings.AppSettings["SMTPPassword"]!=null)
				{
					m_SMTPPassword = ConfigurationSettings.AppSettings["SMTPPassword"];
				}

				if (ConfigurationSettings.AppSettings["SMTPRecipients"]!=null)
				{
					m_SMTPRecipients = ConfigurationSettings.AppSettings["SMTPRecipients"];
				}

				// Settings.config is only checked for existence here; BuildHandlersList reads
				// instances through its own API.
				string configFile = path + @"\Settings.config";
				if(File.Exists(configFile))
				{
					// BuildHandlersList catches and logs its own errors, so only the missing-file
					// case reaches the catch below.
					BuildHandlersList();
				}
				else
				{
					throw new ApplicationException("CardioLog Services settings file (" + configFile + ") is missing");	
				}				
			}
			catch (Exception ex)
			{
                // A mail failure is swallowed so that the event log entry below is still written.
                // OnStart then returns normally, so the service counts as started even with no
                // handlers.
                try
                {
                    Util.SendMail(m_SMTPMailServer,
                                  m_SMTPUser, m_SMTPPassword, "scheduler@mail.example",
                                 m_SMTPRecipients, serviceName + " Error", Util.GetSchedulingServiceName() + " failed to start (error message: " + ex.Message + "), Please contact your system administrator.", MessageType.Medium);
                }
                catch (Exception)
                {
                }
				System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog("Application");
				eventLog.Source = "CardioLogScheduleServices";
				eventLog.WriteEntry(ex.ToString());
				eventLog.Close();
			}
		}

		protected override void OnStop()
		{
			WriteToLog(-1, "Stopped", false);
		}

        /// <summary>
        /// This methods clips the log file only if it's size is larger then configured max file size.
        /// </summary>
        /// <param name="serviceId"></param>
        public void ClipLogFile(int serviceId)
        {
            try
            {
                string logFilePath = getFullLogFilePath(serviceId);
                if (File.Exists(logFilePath))
                {
                    // The limit is read in megabytes on each call; an unparsable setting throws
                    // and is logged to the same service's log.
                    Log.ClipFileFromBottom(logFilePath, int.Parse(CardioLog.API.GlobalSettings.Get("CardioLog", "MaxLogFileSizeInMegabytes")));
                }
            }
            catch (Exception exc)
            {
                WriteToLog(serviceId, "Clip log file error: " + exc.Message, false);
            }
        }

		/// <summary>
		/// This methods clips the log file only if it's size is larger then configured max file size.
		/// This overloaded version allows passing a custom file path 
		/// </summary>
		/// <param name="serviceId"></param>
		public void ClipLogFile(int serviceId, string logFilePath)
		{
			try
			{
				if (File.Exists(logFilePath))
				{
					Log.ClipFileFromBottom(logFilePath, int.Parse(CardioLog.API.GlobalSettings.Get("CardioLog", "MaxLogFileSizeInMegabytes")));
				}
			}
			catch (Exception exc)
			{
				WriteToLog(serviceId, "Clip log file (" + logFilePath + ") error: " + exc.Message, false);
			}
		}

		/// <summary>
		/// A new file logger is built on each call for the path that the service id maps to.
		/// </summary>
		public void WriteToLog(int serviceId, string message, bool isError = false)
		{
			try
			{
				IErrorLogger logger = new ErrorLoggerToFile(this.getFullLogFilePath(serviceId));
				if (isError == true)
				{
					logger.LogError(message);
				}
				else
				{
					logger.LogInfo(message);
				}
			}
			catch (Exception exc)
			{
				// If the file log fails, both the original message and the exception go to the
				// Application event log, so nothing is lost silently.
				System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog("Application");
				eventLog.Source = "CardioLogScheduleServices";
				eventLog.WriteEntry(message);
				eventLog.WriteEntry(exc.ToString());
				eventLog.Close();
			}
		}

		/// <summary>
		/// Id -1 is the main service log. For any other id, the last handler with a matching
		/// ServiceId wins. Several instances of one handler share that id, because ServiceId is
		/// taken from HandlerId. An id with no match yields an empty string.
		/// </summary>
		private string getFullLogFilePath(int serviceId)
		{
			string fullPath = string.Empty;
			if (serviceId == -1)
			{
				fullPath = m_LogFilesDirectory + "CardioLogServices.log";
			}
			else
			{
				foreach (Handler handler in this.m_HandlersList)
				{
					if (handler != null && handler.ServiceId == serviceId)
					{
						fullPath = handler.LogFileFullPath;
					}
				}
			}

			return fullPath;
		}

		/// <summary>
		/// Errors from a missing DLL or class, or from a bad parameter, stop the loop. Handlers
		/// built before that keep their running timers, and the error goes to the main log.
		/// </summary>
		private void BuildHandlersList()
		{
			try
			{
				HandlersInstances[] handlerInstances = HandlersInstances.All();

				int i = 0;

				// Sized for all instances; the index below moves only for objects that are
				// Handlers.
				this.m_HandlersList = new Handler[handlerInstances.Length];

				foreach (HandlersInstances handlerInstance in handlerInstances)
				{
					Handlers handler = new Handlers(handlerInstance.HandlerId);

					// Loads the assembly from its file name and creates the named class, then
					// unwraps the handle to get the object.
					object handlerObject = Activator.CreateInstanceFrom(handler.HandlerDLLName, handler.ClassName).Unwrap();

					if (handlerObject is Handler)
					{
						m_HandlersList[i] = (Handler) handlerObject;

						if (handlerObject != null && handlerObject is Handler)
						{
							m_HandlersList[i].InitParameters(handler.Parameters);
							m_HandlersList[i].InstanceId = handlerInstance.Id;
							m_HandlersList[i].ServiceId = handlerInstance.HandlerId;
							m_HandlersList[i].LogService = this;
							m_HandlersList[i].LogFileFullPath = Path.Combine(m_LogFilesDirectory, handler.LogFile);
							m_HandlersList[i].HandlerTimerType = (TimerType) handlerInstance.ScheduleType;
							m_HandlersList[i].TimerMiliseconds = handlerInstance.Miliseconds;
							// The handler itself is passed as the timer state; the timer is made last, as an Interval timer runs it at once.
							m_HandlersList[i].HandlerTimer = CreateNewTimer(handlerInstance.ScheduleType, handlerInstance.Miliseconds, new TimerCallback(((Handler)handlerObject).TimerElapsed), handlerObject);
						}

						i++;
					}
					else
					{
						WriteToLog(-1, "Object is not of type Handler", true);
					}
				}

			}
			catch (Exception exc)
			{
				WriteToLog(-1, exc.Message, true);
			}
		}

		/// <summary>
		/// Creates new timer object
		/// </summary>
		/// <param name="miliseconds">Time for timer</param>
		/// <param name="activateMethod">Method to activate when timer ends</param>
		/// <returns></returns>
		private static System.Threading.Timer CreateNewTimer(int scheduleType, long miliseconds, System.Threading.TimerCallback activateMethod, object handler)
		{
			TimerType schType = (TimerType) scheduleType;
			long nextTimerInterval = 0;
			long period = 0;

			// The computed delay passes through the handler's TimerWait before it becomes the due
			// time.
			nextTimerInterval = ((Handler) handler).TimerWait(CalculateNextTimeInterval(schType, miliseconds));

			// The same value is both the offset past the boundary and the repeat period. With
			// Daily and 3600000, the first run is at 01:00 and then every hour after that.
			period = miliseconds;

			return new System.Threading.Timer(activateMethod, handler, nextTimerInterval, period);
		}

		/// <summary>
		/// Returns the milliseconds from now until the next calendar boundary plus the offset,
		/// floored at zero. For example, Hourly at 10:20 with 300000 targets 11:05, giving 2700000.
		/// Daily at 22:00 with 3600000 targets 01:00, giving 10800000.
		/// </summary>
		private static long CalculateNextTimeInterval(TimerType timerType, long miliseconds)
		{
			DateTime currentDate = DateTime.Now;

			switch (timerType)
			{
				//	every run - startup and every interval
				case TimerType.Interval:
					return 0;
				//	every hour on the hour plus miliseconds
				case TimerType.Hourly:
					// Truncating the hour after adding one gives the next full hour, even near
					// midnight or month end.
					DateTime nextHourTime = currentDate.AddHours(1);
					nextHourTime = new DateTime(nextHourTime.Year, nextHourTime.Month, nextHourTime.Day, nextHourTime.Hour, 0, 0, 0);
					nextHourTime = nextHourTime.AddMilliseconds(miliseconds);
					return Convert.ToInt64(Math.Max((nextHourTime - currentDate).TotalMilliseconds, 0));
				//	every day on Midnight plus miliseconds
				case TimerType.Daily:
					DateTime nextDayTime = currentDate.AddDays(1);
					nextDayTime = nextDayTime.Date;
					nextDayTime = nextDayTime.AddMilliseconds(miliseconds);
					return Convert.ToInt64(Math.Max((nextDayTime - currentDate).TotalMilliseconds, 0));
				//	every week on Sunday Midnight plus miliseconds
				case TimerType.Weekly:
					// Adding seven days and then stepping back by DayOfWeek lands on the next
					// Sunday strictly after today. On a Wednesday this is four days ahead; on a
					// Sunday it is seven.
					DateTime nextWeekTime = currentDate.AddDays(7);
					nextWeekTime = nextWeekTime.Date;
					nextWeekTime = nextWeekTime.AddDays(-1 * (int)nextWeekTime.DayOfWeek).Date;
					nextWeekTime = nextWeekTime.AddMilliseconds(miliseconds);
					return Convert.ToInt64(Math.Max((nextWeekTime - currentDate).TotalMilliseconds, 0));
				//	every month on first day Midnight plus miliseconds
				case TimerType.Monthly:
					DateTime nextMonthTime = currentDate.AddMonths(1);
					// AddMonths clamps the day, so Jan 31 gives Feb 28 or 29, and day 1 of that
					// month is then taken.
					nextMonthTime = new DateTime(nextMonthTime.Year, nextMonthTime.Month, 1);
					nextMonthTime = nextMonthTime.AddMilliseconds(miliseconds);
					return Convert.ToInt64(Math.Max((nextMonthTime - currentDate).TotalMilliseconds, 0));
				//	every year on first day Midnight plus miliseconds
				case TimerType.Yearly:
					DateTime nextYearTime = currentDate.AddYears(1);
					nextYearTime = new DateTime(nextYearTime.Year, 1, 1);
					nextYearTime = nextYearTime.AddMilliseconds(miliseconds);
					return Convert.ToInt64(Math.Max((nextYearTime - currentDate).TotalMilliseconds, 0));
				//	unknown - should not happen, but just in case...
				default:
					// Handles schedule types that match none of the cases above.
					return System.Int64.MaxValue;
			}
		}
	}


	/// <summary>
	/// RunInstaller(true) lets the install tooling find this class. It registers the Lite display
	/// and service name, set to start automatically under LocalSystem, with no username or
	/// password.
	/// </summary>
	[RunInstaller(true)]
	public class SchedulerInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SchedulerInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.DisplayName = "CardioLog Lite Scheduling Service";
			this.serviceInstaller1.ServiceName = "CardioLog Lite Scheduling Service";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// SchedulerInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
																					  this.serviceInstaller1,
																					  this.serviceProcessInstaller1});

		}
		#endregion
	}
}
