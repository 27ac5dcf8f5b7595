/*
 * Performs the service action named by the action request parameter. It can restart, start or stop
 * a Windows service through WinService, or write a handler's log file into the response as HTML.
 * The scheduling service is used unless id is 1010, which selects the monitoring service. A failed
 * start, stop or restart throws an ApplicationException out of Page_Load, and an unknown or
 * missing action does nothing.
 */
using System;
using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using CardioLog.API;

public partial class Management_Services_default: System.Web.UI.Page
{
#region Page members
       
    protected DefaultProfile   Profile  { 
              get { return (DefaultProfile)Context.Profile;}
    }
    protected HttpApplication  ApplicationInstance {
              get { return Context.ApplicationInstance; }
    }

    protected void Page_Load(object sender, System.EventArgs e)
    {
			bool retBool = true;
			string serviceAction = Request.Params["action"];
			string serviceId = Request.Params["id"];
			string serviceName = Util.GetSchedulingServiceName();

			if (serviceId == "1010")
			{ serviceName = CardioLog.API.Util.GetMonitoringServiceName(); }

			switch (serviceAction)
			{
				case ("restartService"):
					retBool = restartService(serviceName);
					if (!retBool) throw new ApplicationException("Failed to restart service");
					break;
			
				case ("startService"):
					retBool = startService(serviceName);
					if (!retBool) throw new ApplicationException("Failed to start service");
					break;

				case ("stopService"):
					retBool = stopService(serviceName);
					if (!retBool) throw new ApplicationException("Failed to stop service");
					break;

				case ("openLogFile"):
					// Here id is used as a handler id; a missing or non-numeric value makes
					// Convert.ToInt32 throw.
					Response.Write(openLogFile(Convert.ToInt32(serviceId)));
					break;
				
				default:
					break;
			}



    }
    
    /// <summary>
    /// Stops the service only if it is running, then starts it if the stop succeeded or was not
    /// needed. It returns the last known running state: when stopping fails, the start is skipped
    /// and the earlier true is returned.
    /// </summary>
    private bool restartService(string serviceName)
    {
			try
			{
				bool isRunning = CardioLog.API.SystemSettings.WinService.IsRunning(serviceName);
				bool retBool = isRunning ? false : true;
				if (isRunning) 
				{
					retBool = CardioLog.API.SystemSettings.WinService.StopService(serviceName);
				}
			
				if (retBool)
				{
					isRunning = CardioLog.API.SystemSettings.WinService.StartService(serviceName);
				}

				return isRunning;
			}
			catch (Exception)
			{
				// Any exception from the service calls is reported as a failure.
				return false;
			}
    }

	/// <summary>
	/// A service that is already running is left alone and reported as started.
	/// </summary>
	private bool startService(string serviceName)
	{
		try
		{
			bool isRunning = CardioLog.API.SystemSettings.WinService.IsRunning(serviceName);
			bool retBool = isRunning ? false : true;
			if (retBool)
			{
				isRunning = CardioLog.API.SystemSettings.WinService.StartService(serviceName);
			}
			return isRunning;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// A service that is already stopped reports success without a stop call.
	/// </summary>
	private bool stopService(string serviceName)
	{
		try
		{
			bool isRunning = CardioLog.API.SystemSettings.WinService.IsRunning(serviceName);
			bool retBool = isRunning ? false : true;
			if (isRunning) 
			{
				retBool = CardioLog.API.SystemSettings.WinService.StopService(serviceName);
			}
			return retBool;
		}
		catch (Exception)
		{
			return false;
		}
	}

	private string openLogFile(int serviceId)
	{
		string logDir = GlobalSettings.Get("Maintenance", "LogFilesPath").Trim();
		if (System.IO.Directory.Exists(logDir))
		{
				CardioLog.API.Handlers handler = new Handlers(serviceId);
				// The directory and the handler's LogFile are joined by plain concatenation, so
				// the LogFilesPath setting must end with a path separator.
				string fileName = logDir + handler.LogFile;
				if (System.IO.File.Exists(fileName))
				{
					System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
					// Reads the whole file into memory and turns each Environment.NewLine into a
					// br tag so the line breaks survive in HTML.
					using (System.IO.StreamReader sr = fileInfo.OpenText())
						return "<html><div style='font-family:verdana;font-size:10pt'>" + sr.ReadToEnd().Replace(Environment.NewLine,"<br />") + "</div></html>";
				}
				else
				{
					return "<html><div style='font-family:verdana;font-size:10pt'>Log file path does not exist</div></html>";
				}
		}
		else
		{
			return "<html><div style='font-family:verdana;font-size:10pt'>Log files directory path does not exist</div></html>";
		}
	}
 #endregion
}
