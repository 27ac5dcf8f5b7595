using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace CardioLog.API.ErrorLoggers
{
	/// <summary>
	/// The product's log file: entries of the enabled levels, with a status and an optional stack trace.
	/// </summary>
	public static class Log
	{
		#region Types

		public enum LogLevelTypes { Info, Error, Debug, Verbose, Full }

		public enum LogStatusTypes { Info, Error, Success, Failure }

		#endregion

		#region Members

		private static List<LogLevelTypes> m_LogTypes = GetLogTypes();
		private static readonly object m_Lock = new object();

		#endregion

		#region Props

		/// <summary>
		/// The levels callers write at.
		/// </summary>
		public static List<LogLevelTypes> LogTypes
		{
			get { return m_LogTypes; }
			set { m_LogTypes = value; }
		}

		/// <summary>
		/// The log file: the running program's appSetting logFilePath, else CardioLog.log in the Maintenance/LogFilesPath folder.
		/// </summary>
		public static string LogFilePath
		{
			get
			{
				string path = ConfigurationManager.AppSettings["logFilePath"];
				if (!string.IsNullOrEmpty(path))
					return path;
				return Path.Combine(GlobalSettings.Get("Maintenance", "LogFilesPath"), "CardioLog.log");
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// The levels enabled by the running program's appSetting logLevels (names separated by commas); Error when it has none.
		/// </summary>
		public static List<LogLevelTypes> GetLogTypes()
		{
			List<LogLevelTypes> types = new List<LogLevelTypes>();
			string levels = ConfigurationManager.AppSettings["logLevels"] ?? LogLevelTypes.Error.ToString();
			foreach (string level in levels.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
				types.Add((LogLevelTypes)Enum.Parse(typeof(LogLevelTypes), level.Trim(), true));
			return types;
		}

		public static void WriteLog(string entry, LogLevelTypes level, LogStatusTypes status, string stackTrace)
		{
			WriteLog(entry, level, status, stackTrace, LogFilePath);
		}

		/// <summary>
		/// Appends one entry to the file.
		/// </summary>
		public static void WriteLog(string entry, LogLevelTypes level, LogStatusTypes status, string stackTrace, string filePath)
		{
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + level + "\t" + status + "\t" + entry;
			if (!string.IsNullOrEmpty(stackTrace))
				line += Environment.NewLine + stackTrace;
			lock (m_Lock)
			{
				File.AppendAllText(filePath, line + Environment.NewLine);
			}
		}

		/// <summary>
		/// Throws the last entry the log file got since the time when it is an error (status Error or Failure); an empty
		/// path or a missing file is passed unless throwWhenMissing.
		/// </summary>
		public static void CheckLastLogEntry(string filePath, DateTime since, bool throwWhenMissing)
		{
			if (!throwWhenMissing && (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)))
				return;
			string entry = Util.GetLastLogEntry(filePath, since, false, false);
			string[] fields = entry.Split('\t');
			if (fields.Length >= 4 && (fields[2] == LogStatusTypes.Error.ToString() || fields[2] == LogStatusTypes.Failure.ToString()))
				throw new ApplicationException(fields[3]);
		}

		/// <summary>
		/// When the file is larger than maxMegabytes, keeps only its newest lines, half that size.
		/// </summary>
		public static void ClipFileFromBottom(string filePath, int maxMegabytes)
		{
			long max = (long)maxMegabytes * 1024 * 1024;
			lock (m_Lock)
			{
				if (!File.Exists(filePath) || new FileInfo(filePath).Length <= max)
					return;
				string[] lines = File.ReadAllLines(filePath);
				long size = 0;
				int first = lines.Length;
				while (first > 0 && size + lines[first - 1].Length + Environment.NewLine.Length <= max / 2)
				{
					first--;
					size += lines[first].Length + Environment.NewLine.Length;
				}
				string[] kept = new string[lines.Length - first];
				Array.Copy(lines, first, kept, 0, kept.Length);
				File.WriteAllLines(filePath, kept);
			}
		}

		#endregion
	}
}
