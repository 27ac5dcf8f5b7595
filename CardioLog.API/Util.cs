using System;
using System.Collections;
using System.Xml;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using CardioLog.API.ErrorLoggers;

namespace CardioLog.API
{
	/// <summary>
	/// Shared helpers: the CardioLog database, settings of the running program and logging.
	/// </summary>
	public static class Util
	{
		#region Database

		/// <summary>
		/// Connection string of the CardioLog database, from the running program's config (connection string "CardioLog").
		/// </summary>
		public static string ConnectionString
		{
			get { return ConfigurationManager.ConnectionStrings["CardioLog"].ConnectionString; }
		}

		/// <summary>
		/// Command timeouts in seconds (appSettings of the same name, else the default).
		/// </summary>
		public static int SQLCommandTimeout { get { return AppSetting("SQLCommandTimeout", 600); } }
		public static int SQLCommandTimeoutDefault { get { return AppSetting("SQLCommandTimeoutDefault", 30); } }
		public static int SQLCommandLoaderTimeout { get { return AppSetting("SQLCommandLoaderTimeout", 600); } }
		public static int SQLDataAdapterLoaderTimeout { get { return AppSetting("SQLDataAdapterLoaderTimeout", 600); } }
		public static int SQLCommandPersistTimeout { get { return AppSetting("SQLCommandPersistTimeout", 3600); } }

		/// <summary>
		/// A parameter for the Execute methods; null is sent as NULL.
		/// </summary>
		public static SqlParameter Param(string name, object value)
		{
			return new SqlParameter(name, value ?? DBNull.Value);
		}

		public static DataSet ExecuteDataSet(string connectionString, CommandType commandType, string commandText, params SqlParameter[] parameters)
		{
			return ExecuteDataSet(new SqlConnection(connectionString), commandType, commandText, parameters);
		}

		/// <summary>
		/// Runs the command on the connection (opened and closed here) and returns all its result sets.
		/// </summary>
		public static DataSet ExecuteDataSet(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] parameters)
		{
			using (connection)
			using (SqlCommand command = CreateCommand(connection, commandType, commandText, SQLCommandTimeoutDefault, parameters))
			using (SqlDataAdapter adapter = new SqlDataAdapter(command))
			{
				DataSet ds = new DataSet();
				adapter.Fill(ds);
				return ds;
			}
		}

		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params SqlParameter[] parameters)
		{
			return ExecuteNonQuery(connectionString, commandType, commandText, SQLCommandTimeoutDefault, parameters);
		}

		/// <summary>
		/// Runs the command with the timeout in seconds and returns the number of rows it changed.
		/// </summary>
		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, int timeout, params SqlParameter[] parameters)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			using (SqlCommand command = CreateCommand(connection, commandType, commandText, timeout, parameters))
			{
				connection.Open();
				return command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Runs the command and returns the first column of its first row as text, null when there is none or it is NULL.
		/// </summary>
		public static string ExecuteScalar(string connectionString, CommandType commandType, string commandText, params SqlParameter[] parameters)
		{
			using (SqlConnection connection = new SqlConnection(connectionString))
			using (SqlCommand command = CreateCommand(connection, commandType, commandText, SQLCommandTimeoutDefault, parameters))
			{
				connection.Open();
				object value = command.ExecuteScalar();
				return value == null || value == DBNull.Value ? null : Convert.ToString(value);
			}
		}

		private static SqlCommand CreateCommand(SqlConnection connection, CommandType commandType, string commandText, int timeout, SqlParameter[] parameters)
		{
			SqlCommand command = new SqlCommand(commandText, connection);
			command.CommandType = commandType;
			command.CommandTimeout = timeout;
			if (parameters != null)
				command.Parameters.AddRange(parameters);
			return command;
		}

		#endregion

		#region Settings

		/// <summary>
		/// Directory searches: the page size (appSetting ADServerPageSize, default 1000) and the time limit of a page in
		/// seconds (appSetting ADServerPageTimeLimit, default 120).
		/// </summary>
		public static int ADServerPageSize { get { return AppSetting("ADServerPageSize", 1000); } }
		public static int ADServerPageTimeLimit { get { return AppSetting("ADServerPageTimeLimit", 120); } }

		/// <summary>
		/// Milliseconds to wait before calling a web service again after a failed call (appSetting of the same name, default 30000).
		/// </summary>
		public static int RetryCallWebServiceInterval { get { return AppSetting("RetryCallWebServiceInterval", 30000); } }

		/// <summary>
		/// Milliseconds to wait for a page this program asks for (appSetting webRequestTimeout, default 14400000 = 4 hours).
		/// </summary>
		public static int WebRequestTimeout { get { return AppSetting("webRequestTimeout", 14400000); } }

		private static int AppSetting(string key, int defaultValue)
		{
			int value;
			return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
		}

		#endregion

		#region Mail

		/// <summary>
		/// Sends a mail through the SMTP server ("host" or "host:port", port 25 by default) to the recipients (separated
		/// by ';'), as HTML when the type is HTML, else as plain text; logs in when a user is given. Throws when it fails.
		/// </summary>
		public static void SendMail(string server, string user, string password, string from, string recipients, string subject, string body, MessageType type)
		{
			string[] hostAndPort = server.Split(':');
			using (System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage())
			{
				message.From = new System.Net.Mail.MailAddress(from);
				foreach (string recipient in recipients.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
					message.To.Add(recipient.Trim());
				message.Subject = subject;
				message.Body = body;
				message.IsBodyHtml = type == MessageType.HTML;
				System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(hostAndPort[0], hostAndPort.Length > 1 ? int.Parse(hostAndPort[1]) : 25);
				if (!string.IsNullOrEmpty(user))
					client.Credentials = new System.Net.NetworkCredential(user, password);
				client.Send(message);
			}
		}

		#endregion

		#region Services

		/// <summary>
		/// The edition installed in the install folder. The installers of these sources register the Lite edition only.
		/// </summary>
		public static string GetEditionFromTargetDir(string installDir)
		{
			return "Edition Lite";
		}

		/// <summary>
		/// The Windows service name the scheduling service is installed under.
		/// </summary>
		public static string GetSchedulingServiceName()
		{
			return "CardioLog Lite Scheduling Service";
		}

		/// <summary>
		/// The Windows service name the diagnostics service is installed under.
		/// </summary>
		public static string GetMonitoringServiceName()
		{
			return "CardioLog Lite Diagnostics Service";
		}

		/// <summary>
		/// The folder of the scheduling service's program (CardioLog.Services.exe), ending with a separator.
		/// </summary>
		public static string ServicePath
		{
			get { return ServiceFolder(GetSchedulingServiceName()); }
		}

		/// <summary>
		/// The folder of the diagnostics service's program (CardioLog.System.Monitoring.Services.exe), ending with a separator.
		/// </summary>
		public static string MonitoringServicePath
		{
			get { return ServiceFolder(GetMonitoringServiceName()); }
		}

		private static string ServiceFolder(string serviceName)
		{
			return System.IO.Path.GetDirectoryName(SystemSettings.WinService.GetServiceBinaryPath(serviceName).Trim('"')) + System.IO.Path.DirectorySeparatorChar;
		}

		#endregion

		#region Text

		/// <summary>
		/// Whether the text is a number (invariant culture, sign and decimals allowed).
		/// </summary>
		public static bool IsNumeric(string value)
		{
			double number;
			return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);
		}

		/// <summary>
		/// The portal URL in one form: URL-decoded, its scheme and host in lower case.
		/// </summary>
		public static string AnalyzeUrl(string url)
		{
			url = Uri.UnescapeDataString(url);
			System.Text.RegularExpressions.Match root = System.Text.RegularExpressions.Regex.Match(url, "^[a-z]+://[^/?#]*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			return root.Value.ToLower() + url.Substring(root.Length);
		}

		#endregion

		#region Trees

		/// <summary>
		/// Drops the tree cached under the user's or tree's name (e.g. "CONTEXT_BASED") from this program's cache, so it
		/// is read again when next used; returns the tree as read now.
		/// </summary>
		public static VTManager Refresh(string userOrTree)
		{
			System.Web.HttpRuntime.Cache.Remove(userOrTree);
			return VTManager(userOrTree);
		}

		#endregion

		#region Dates

		/// <summary>
		/// The date's year and month as "yyyyMM".
		/// </summary>
		public static string GetYearMonth(DateTime date)
		{
			return date.Year.ToString() + ConvertToDoubleDigit(date.Month.ToString());
		}

		/// <summary>
		/// The number with a leading "0" when it has one digit.
		/// </summary>
		public static string ConvertToDoubleDigit(string number)
		{
			return number.Length >= 2 ? number : "0" + number;
		}

		#endregion

		#region Portal tree

		private static SPManagerBase m_SPManager;
		private static string m_SPManagerLoaded;

		/// <summary>
		/// The portal tree, loaded again when OMLoader.UpdateTree has stored a newer one (setting OMAgent/TreeUpdated).
		/// </summary>
		public static SPManagerBase SPManager
		{
			get
			{
				string updated = GlobalSettings.Get("OMAgent", "TreeUpdated");
				if (m_SPManager == null || updated != m_SPManagerLoaded)
				{
					m_SPManager = new SPManagerBase();
					m_SPManagerLoaded = updated;
				}
				return m_SPManager;
			}
		}

		/// <summary>
		/// The user's personal tree. The virtual trees belong to the reports' part (VTManager).
		/// </summary>
		public static VTManager VTManager(string username, string connectedUsername)
		{
			return new VTManager(username, connectedUsername);
		}

		/// <summary>
		/// The virtual tree of the name (CARDIOLOG_REPORTS, CONTEXT_BASED or a user), as read now.
		/// </summary>
		public static VTManager VTManager(string treeName)
		{
			return new VTManager(treeName, treeName);
		}

		/// <summary>
		/// The virtual tree of the name, as read now (the flag is not used).
		/// </summary>
		public static VTManager VTManager(string treeName, bool reserved)
		{
			return VTManager(treeName);
		}

		/// <summary>
		/// Deletes the cached control data (tab_controls_cache); returns the error text, empty when it went well.
		/// </summary>
		public static string DeleteControlsCache()
		{
			try
			{
				ExecuteNonQuery(ConnectionString, CommandType.Text, "DELETE FROM tab_controls_cache");
				return string.Empty;
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// Deletes the usage events (collected and processed) from the begin day to the end day, both whole: those of the
		/// pages under url, or with lostEvents those linked to no portal tree item.
		/// </summary>
		public static void DeleteHistoryRawData(DateTime begin, DateTime end, string url, bool lostEvents)
		{
			foreach (string table in new string[] { "tab_temp_event_log", "tab_event_log" })
				ExecuteNonQuery(ConnectionString, CommandType.Text, "DELETE FROM " + table + " WHERE timestamp >= @begin AND timestamp < @end" +
					(lostEvents ? " AND entityId IS NULL" : " AND splocation LIKE @url"),
					Param("@begin", begin.Date), Param("@end", end.Date.AddDays(1)), Param("@url", url + "%"));
		}

		#endregion

		#region Text and XML

		/// <summary>
		/// The text escaped for a JavaScript string literal in single or double quotes.
		/// </summary>
		public static string ToJavaScript(string text)
		{
			return text == null ? string.Empty : text.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		/// <summary>
		/// Maps the keyAttr attribute to the valueAttr attribute of every node of the XML file that matches the XPath.
		/// </summary>
		public static Hashtable GetHashtable(string xmlFile, string xpath, string keyAttr, string valueAttr)
		{
			return GetHashtable(xmlFile, xpath, keyAttr, valueAttr, new Hashtable());
		}

		/// <summary>
		/// The same, added to (and overriding) a copy of baseTable.
		/// </summary>
		public static Hashtable GetHashtable(string xmlFile, string xpath, string keyAttr, string valueAttr, Hashtable baseTable)
		{
			Hashtable table = new Hashtable(baseTable);
			XmlDocument doc = new XmlDocument();
			doc.Load(xmlFile);
			foreach (XmlNode node in doc.SelectNodes(xpath))
				if (node.Attributes[keyAttr] != null && node.Attributes[valueAttr] != null)
					table[node.Attributes[keyAttr].Value] = node.Attributes[valueAttr].Value;
			return table;
		}

		/// <summary>
		/// The inner text of the first node of the XML text that matches the XPath, empty when none does.
		/// </summary>
		public static string GetTextNode(string xml, string xpath)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			XmlNode node = doc.SelectSingleNode(xpath);
			return node == null ? string.Empty : node.InnerText;
		}

		/// <summary>
		/// The value of the first attribute of the XML text that matches the XPath, empty when none does.
		/// </summary>
		public static string GetAttributeValue(string xml, string xpath)
		{
			return GetTextNode(xml, xpath);
		}

		/// <summary>
		/// The inner texts of the nodes of the XML text that match the XPath.
		/// </summary>
		public static ArrayList GetTextNodes(string xml, string xpath)
		{
			ArrayList texts = new ArrayList();
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			foreach (XmlNode node in doc.SelectNodes(xpath))
				texts.Add(node.InnerText);
			return texts;
		}

		#endregion

		#region Files

		/// <summary>
		/// Replaces every occurrence of oldText with newText in the text file and saves it.
		/// </summary>
		public static void UpdateFile(string filePath, string oldText, string newText)
		{
			System.IO.File.WriteAllText(filePath, System.IO.File.ReadAllText(filePath).Replace(oldText, newText));
		}

		#endregion

		#region Log files

		/// <summary>
		/// The last entry (a line starting with a Log.WriteLog timestamp) of the log file written at or after since;
		/// with withStackTrace the stack-trace lines that follow it are kept. Empty when there is none, or an
		/// exception when throwWhenNone.
		/// </summary>
		public static string GetLastLogEntry(string file, DateTime since, bool withStackTrace, bool throwWhenNone)
		{
			string last = string.Empty;
			DateTime time;
			foreach (string line in System.IO.File.ReadAllLines(file))
			{
				string[] fields = line.Split('\t');
				if (fields.Length >= 4 && DateTime.TryParse(fields[0], out time))
					last = time >= since ? line : string.Empty;
				else if (withStackTrace && last != string.Empty)
					last += Environment.NewLine + line;
			}
			if (last == string.Empty && throwWhenNone)
				throw new ApplicationException("No log entry since " + since + " in " + file);
			return last;
		}

		#endregion

		#region Diagnostics

		/// <summary>
		/// The date of a LastRun setting (written as DateTime.ToString("s")).
		/// </summary>
		public static DateTime convertToDate(string value)
		{
			return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// When a handler with this schedule (type 0 Interval .. 5 Yearly, and its seconds) runs next: the next hour, day,
		/// week (Sunday), month or year plus the seconds, as the scheduling service arms its timers; an interval from now.
		/// </summary>
		public static DateTime CalculateNextRuntime(int scheduleType, long seconds)
		{
			DateTime now = DateTime.Now;
			if (scheduleType == 0)
				return now.AddSeconds(seconds);
			return PeriodStart(scheduleType, Step(now, scheduleType, 1)).AddSeconds(seconds);
		}

		/// <summary>
		/// Whether a handler with this schedule ran when it last should have: the last run is no earlier than the latest
		/// scheduled time (the start of this hour, day, week, month or year plus the seconds, else of the one before);
		/// for an interval, no earlier than two intervals ago (an interval counts from the end of the run before).
		/// </summary>
		public static bool DidServiceRun(int scheduleType, long seconds, DateTime lastRun)
		{
			DateTime now = DateTime.Now;
			if (scheduleType == 0)
				return lastRun >= now.AddSeconds(-2 * seconds);
			DateTime due = PeriodStart(scheduleType, now).AddSeconds(seconds);
			while (due > now)
				due = PeriodStart(scheduleType, Step(due, scheduleType, -1)).AddSeconds(seconds);
			return lastRun >= due;
		}

		private static DateTime PeriodStart(int scheduleType, DateTime time)
		{
			switch (scheduleType)
			{
				case 1: return time.Date.AddHours(time.Hour);
				case 2: return time.Date;
				case 3: return time.Date.AddDays(-(int)time.DayOfWeek);
				case 4: return new DateTime(time.Year, time.Month, 1);
				case 5: return new DateTime(time.Year, 1, 1);
				default: throw new ArgumentOutOfRangeException("scheduleType");
			}
		}

		private static DateTime Step(DateTime time, int scheduleType, int count)
		{
			switch (scheduleType)
			{
				case 1: return time.AddHours(count);
				case 2: return time.AddDays(count);
				case 3: return time.AddDays(7 * count);
				case 4: return time.AddMonths(count);
				default: return time.AddYears(count);
			}
		}

		/// <summary>
		/// Whether the events processed for the source (url, "" for all) in the last CardioLog/DefaultEventsPeriod hours
		/// (24 when not set) reach the threshold; none at all never does.
		/// </summary>
		public static bool IsSourceMonitored(string url, int threshold)
		{
			int hours = 24;
			string period = GlobalSettings.Get("CardioLog", "DefaultEventsPeriod");
			if (period != "")
				hours = Convert.ToInt32(period);
			long count = EventLog.Count(DateTime.Now.AddHours(-hours), url, "tab_event_log", false);
			return count > 0 && count >= threshold;
		}

		/// <summary>
		/// The text escaped for a single- or double-quoted JavaScript string.
		/// </summary>
		public static string encodeJS(string value)
		{
			return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
		}

		#endregion

		#region Log

		/// <summary>
		/// Writes a debug line to the CardioLog log.
		/// </summary>
		public static void WriteLog(string message)
		{
			Log.WriteLog(message, Log.LogLevelTypes.Debug, Log.LogStatusTypes.Info, null);
		}

		public static void WriteLog(string message, Log.LogLevelTypes level, Log.LogStatusTypes status)
		{
			Log.WriteLog(message, level, status, null);
		}

		public static void WriteLog(string message, Log.LogLevelTypes level, Log.LogStatusTypes status, string stackTrace)
		{
			Log.WriteLog(message, level, status, stackTrace);
		}

		/// <summary>
		/// Writes the exception to the Windows Application event log under the source.
		/// </summary>
		public static void WriteEventLogEntry(string source, Exception ex, System.Diagnostics.EventLogEntryType type)
		{
			System.Diagnostics.EventLog.WriteEntry(source, ex.Message + Environment.NewLine + ex.StackTrace, type);
		}

		/// <summary>
		/// The exception as log text: its type, message and stack trace, with those of its inner exceptions.
		/// </summary>
		public static string ConvertExceptionToString(Exception exception)
		{
			return exception.ToString();
		}

		#endregion

		#region Trace

		[ThreadStatic]
		private static bool m_DebugMode;
		[ThreadStatic]
		private static StringBuilder m_Trace;

		/// <summary>
		/// Turns tracing on for the current request; setting it starts a new trace.
		/// </summary>
		public static bool DebugMode
		{
			get { return m_DebugMode; }
			set { m_DebugMode = value; m_Trace = new StringBuilder(); }
		}

		/// <summary>
		/// The trace gathered since DebugMode was set (the SQL the data engine ran).
		/// </summary>
		public static string Trace
		{
			get { return m_Trace == null ? string.Empty : m_Trace.ToString(); }
		}

		internal static void AddTrace(string text)
		{
			if (m_Trace == null)
				m_Trace = new StringBuilder();
			m_Trace.AppendLine(text);
		}

		#endregion
	}
}
