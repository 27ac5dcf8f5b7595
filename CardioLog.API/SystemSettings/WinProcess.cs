using System;
using System.Diagnostics;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// Runs programs.
	/// </summary>
	public static class WinProcess
	{
		/// <summary>
		/// Runs the program with the arguments, writes input to it, waits for it to end and returns what it wrote.
		/// </summary>
		public static string RunProcess(string fileName, string arguments, string input)
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.CreateNoWindow = true;
			using (Process process = Process.Start(info))
			{
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
