using System;
using System.IO;

namespace CardioLog.API.ErrorLoggers
{
	/// <summary>
	/// Appends timestamped entries to a log file.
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
			Write("Error", message);
		}

		public void LogInfo(string message)
		{
			Write("Info", message);
		}

		private void Write(string type, string message)
		{
			File.AppendAllText(m_FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + type + "\t" + message + Environment.NewLine);
		}
	}
}
