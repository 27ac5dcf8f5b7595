using System;
using System.IO;

namespace CardioLog.API.ErrorLoggers
{
	/// <summary>
	/// Appends timestamped entries to a log file, each after a line of underscores, as "Time    : " and then
	/// "Message : " or "Error   : " lines (the layout the status feed and the configuration wizard read back).
	/// </summary>
	public class ErrorLoggerToFile : IErrorLogger
	{
		private string m_FilePath;

		public ErrorLoggerToFile(string filePath)
		{
			m_FilePath = filePath;
		}

		public void LogError(string message)
		{
			Write("Error   : ", message);
		}

		public void LogInfo(string message)
		{
			Write("Message : ", message);
		}

		private void Write(string label, string message)
		{
			File.AppendAllText(m_FilePath, "_____________________________________" + Environment.NewLine
				+ "Time    : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + label + message + Environment.NewLine);
		}
	}
}
