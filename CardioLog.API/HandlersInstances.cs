using System;
using System.Collections.Generic;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A scheduled handler: a row of tab_handlers_instances with the handler's schedule type (TimerType 0..5) and its
	/// milliseconds (the interval, or the offset past the hour, day, week, month or year).
	/// </summary>
	public class HandlersInstances
	{
		#region Members

		private int m_Id;
		private int m_HandlerId;
		private int m_ScheduleType;
		private long m_Miliseconds;

		#endregion

		#region Ctor

		private HandlersInstances(DataRow row)
		{
			m_Id = (int)row["instanceId"];
			m_HandlerId = (int)row["handlerId"];
			m_ScheduleType = (int)row["scheduleType"];
			m_Miliseconds = (long)row["miliseconds"];
		}

		/// <summary>
		/// Loads the handler's schedule; a handler with none gets an empty one (Interval, 0 ms, Id 0) that Update() adds.
		/// </summary>
		public HandlersInstances(int handlerId)
			: this(Row(handlerId))
		{
		}

		#endregion

		#region Props

		public int Id
		{
			get { return m_Id; }
		}

		public int HandlerId
		{
			get { return m_HandlerId; }
			set { m_HandlerId = value; }
		}

		public int ScheduleType
		{
			get { return m_ScheduleType; }
			set { m_ScheduleType = value; }
		}

		public long Miliseconds
		{
			get { return m_Miliseconds; }
			set { m_Miliseconds = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Every scheduled handler.
		/// </summary>
		public static HandlersInstances[] All()
		{
			List<HandlersInstances> all = new List<HandlersInstances>();
			foreach (DataRow row in Load(string.Empty).Rows)
				all.Add(new HandlersInstances(row));
			return all.ToArray();
		}

		/// <summary>
		/// Stores the schedule, adding it when the handler had none.
		/// </summary>
		public void Update()
		{
			if (m_Id == 0)
			{
				New(m_HandlerId, m_ScheduleType, m_Miliseconds);
				m_Id = new HandlersInstances(m_HandlerId).Id;
				return;
			}
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_handlers_instances SET handlerId = @handlerId, scheduleType = @scheduleType, miliseconds = @miliseconds WHERE instanceId = @instanceId",
				Util.Param("@handlerId", m_HandlerId), Util.Param("@scheduleType", m_ScheduleType),
				Util.Param("@miliseconds", m_Miliseconds), Util.Param("@instanceId", m_Id));
		}

		public static void New(int handlerId, int scheduleType, long miliseconds)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_handlers_instances (handlerId, scheduleType, miliseconds) VALUES (@handlerId, @scheduleType, @miliseconds)",
				Util.Param("@handlerId", handlerId), Util.Param("@scheduleType", scheduleType), Util.Param("@miliseconds", miliseconds));
		}

		public static void Delete(int handlerId)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_handlers_instances WHERE handlerId = @handlerId", Util.Param("@handlerId", handlerId));
		}

		private static DataRow Row(int handlerId)
		{
			DataTable table = Load("WHERE handlerId = @handlerId", Util.Param("@handlerId", handlerId));
			return table.Rows.Count > 0 ? table.Rows[0] : table.Rows.Add(0, handlerId, 0, 0L);
		}

		private static DataTable Load(string where, params System.Data.SqlClient.SqlParameter[] parameters)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT instanceId, handlerId, scheduleType, miliseconds FROM tab_handlers_instances " + where + " ORDER BY instanceId",
				parameters).Tables[0];
		}

		#endregion
	}
}
