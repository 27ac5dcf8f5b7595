using System;
using System.Collections.Specialized;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A job ("handler") the scheduling service can run: a row of tab_handlers with its class and parameters.
	/// </summary>
	public class Handlers
	{
		#region Types

		/// <summary>
		/// Schedule types, as HandlersInstances.ScheduleType holds them.
		/// </summary>
		public enum enScheduleType { Interval, Hour, Day, Week, Month, Year }

		#endregion

		#region Members

		private int m_HandlerId;
		private string m_HandlerName;
		private string m_HandlerFriendlyName;
		private string m_HandlerDLLName;
		private string m_ClassName;
		private string m_LogFile;

		#endregion

		#region Ctor

		/// <summary>
		/// Loads the handler; throws when there is none with the id.
		/// </summary>
		public Handlers(int handlerId)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT handlerId, handlerName, handlerFriendlyName, handlerDLLName, className, logFile FROM tab_handlers WHERE handlerId = @handlerId",
				Util.Param("@handlerId", handlerId)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Handler " + handlerId + " does not exist");
			DataRow row = table.Rows[0];
			m_HandlerId = (int)row["handlerId"];
			m_HandlerName = (string)row["handlerName"];
			m_HandlerFriendlyName = row["handlerFriendlyName"] as string ?? string.Empty;
			m_HandlerDLLName = (string)row["handlerDLLName"];
			m_ClassName = (string)row["className"];
			m_LogFile = row["logFile"] as string ?? string.Empty;
		}

		#endregion

		#region Props

		public int HandlerId
		{
			get { return m_HandlerId; }
		}

		public string HandlerName
		{
			get { return m_HandlerName; }
		}

		public string HandlerFriendlyName
		{
			get { return m_HandlerFriendlyName; }
		}

		/// <summary>
		/// The assembly file the class is in (relative to the scheduling service's folder).
		/// </summary>
		public string HandlerDLLName
		{
			get { return m_HandlerDLLName; }
		}

		public string ClassName
		{
			get { return m_ClassName; }
		}

		/// <summary>
		/// The log file's name in the Maintenance/LogFilesPath folder.
		/// </summary>
		public string LogFile
		{
			get { return m_LogFile; }
		}

		/// <summary>
		/// The handler's parameters by name.
		/// </summary>
		public NameValueCollection Parameters
		{
			get
			{
				NameValueCollection parameters = new NameValueCollection();
				foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
					"SELECT paramName, paramValue FROM tab_handlers_params WHERE handlerId = @handlerId",
					Util.Param("@handlerId", m_HandlerId)).Tables[0].Rows)
				{
					parameters.Add((string)row["paramName"], row["paramValue"] as string);
				}
				return parameters;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// The id of the handler with the name, -1 when there is none.
		/// </summary>
		public static int GetHandlerIDByName(string handlerName)
		{
			string id = Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT handlerId FROM tab_handlers WHERE handlerName = @handlerName", Util.Param("@handlerName", handlerName));
			return id == null ? -1 : int.Parse(id);
		}

		public static string GetHandlerNameByID(int handlerId)
		{
			return new Handlers(handlerId).HandlerName;
		}

		public static string GetHandlerFriendlyNameByID(int handlerId)
		{
			return new Handlers(handlerId).HandlerFriendlyName;
		}

		#endregion
	}
}
