using System;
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
