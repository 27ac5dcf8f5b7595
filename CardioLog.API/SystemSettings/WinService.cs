using System;
using System.Text.RegularExpressions;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// Windows services, through the service control manager's "sc" command.
	/// </summary>
	public static class WinService
	{
		/// <summary>
		/// The account the service logs on as (SERVICE_START_NAME of "sc qc").
		/// </summary>
		public static string GetServiceAcountName(string serviceName)
		{
			Match match = Regex.Match(WinProcess.RunProcess("sc", "qc \"" + serviceName + "\"", string.Empty), @"SERVICE_START_NAME\s*:\s*(.*)");
			if (!match.Success)
				throw new ApplicationException("Cannot read the account of the service " + serviceName);
			return match.Groups[1].Value.Trim();
		}
	}
}
