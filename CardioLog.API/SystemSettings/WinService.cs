using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// Controls Windows services through Windows' service control command, sc (query, start, stop, qc), found on the
	/// PATH, and reads its answers.
	/// </summary>
	public static class WinService
	{
		#region Members

		/// <summary>
		/// How long StartService and StopService wait for the service to reach the state, in milliseconds.
		/// </summary>
		private const int m_WaitTimeout = 30000;

		#endregion

		#region Methods

		/// <summary>
		/// Whether the service is running. Throws when the service is not installed.
		/// </summary>
		public static bool IsRunning(string serviceName)
		{
			return GetState(serviceName) == "RUNNING";
		}

		/// <summary>
		/// Starts the service and waits until it runs; true once it is running.
		/// </summary>
		public static bool StartService(string serviceName)
		{
			Sc("start", serviceName);
			return WaitForState(serviceName, "RUNNING");
		}

		/// <summary>
		/// Stops the service and waits until it has stopped; true once it is stopped.
		/// </summary>
		public static bool StopService(string serviceName)
		{
			Sc("stop", serviceName);
			return WaitForState(serviceName, "STOPPED");
		}

		/// <summary>
		/// The account the service logs on as (SERVICE_START_NAME). Throws when the service is not installed.
		/// </summary>
		public static string GetServiceStartName(string serviceName)
		{
			return Field(Sc("qc", serviceName), "SERVICE_START_NAME");
		}

		private static string GetState(string serviceName)
		{
			// STATE              : 4  RUNNING
			string state = Field(Sc("query", serviceName), "STATE");
			return state.Substring(state.LastIndexOf(' ') + 1);
		}

		private static bool WaitForState(string serviceName, string state)
		{
			for (int waited = 0; waited < m_WaitTimeout; waited += 250)
			{
				if (GetState(serviceName) == state)
					return true;
				Thread.Sleep(250);
			}
			return false;
		}

		/// <summary>
		/// The value of a "NAME : value" line of sc's answer.
		/// </summary>
		private static string Field(string output, string name)
		{
			Match match = Regex.Match(output, "^\\s*" + name + "\\s*: *(.*?)\\s*$", RegexOptions.Multiline);
			if (!match.Success)
				throw new ApplicationException("sc gave no " + name + ": " + output);
			return match.Groups[1].Value;
		}

		/// <summary>
		/// Runs sc with the command and the service name and returns its answer; throws with the answer when sc fails.
		/// </summary>
		private static string Sc(string command, string serviceName)
		{
			ProcessStartInfo info = new ProcessStartInfo("sc", command + " \"" + serviceName + "\"");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.CreateNoWindow = true;
			using (Process process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new ApplicationException(output.Trim());
				return output;
			}
		}

		#endregion
	}
}
