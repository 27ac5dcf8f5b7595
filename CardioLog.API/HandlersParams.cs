using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// One parameter of a handler: a row of tab_handlers_params keyed by handler and name.
	/// </summary>
	public class HandlersParams
	{
		#region Members

		private int m_HandlerId;
		private string m_Name;
		private string m_Val;

		#endregion

		#region Ctor

		/// <summary>
		/// Loads the parameter; Val is null when it is not there.
		/// </summary>
		public HandlersParams(int handlerId, string name)
		{
			m_HandlerId = handlerId;
			m_Name = name;
			m_Val = Get(handlerId, name);
		}

		#endregion

		#region Props

		public string Val
		{
			get { return m_Val; }
			set { m_Val = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stores Val.
		/// </summary>
		public void Update()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_handlers_params SET paramValue = @paramValue WHERE handlerId = @handlerId AND paramName = @paramName",
				Util.Param("@paramValue", m_Val), Util.Param("@handlerId", m_HandlerId), Util.Param("@paramName", m_Name));
		}

		/// <summary>
		/// The parameter's value, null when it is not there.
		/// </summary>
		public static string Get(int handlerId, string name)
		{
			return Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT paramValue FROM tab_handlers_params WHERE handlerId = @handlerId AND paramName = @paramName",
				Util.Param("@handlerId", handlerId), Util.Param("@paramName", name));
		}

		public static bool ParamExists(int handlerId, string name)
		{
			return Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT count(*) FROM tab_handlers_params WHERE handlerId = @handlerId AND paramName = @paramName",
				Util.Param("@handlerId", handlerId), Util.Param("@paramName", name)) != "0";
		}

		public static void New(int handlerId, string name, string val)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_handlers_params (handlerId, paramName, paramValue) VALUES (@handlerId, @paramName, @paramValue)",
				Util.Param("@handlerId", handlerId), Util.Param("@paramName", name), Util.Param("@paramValue", val));
		}

		/// <summary>
		/// Stores the parameter's value, adding the parameter when it is not there.
		/// </summary>
		public static void Set(int handlerId, string name, string val)
		{
			if (ParamExists(handlerId, name))
			{
				HandlersParams param = new HandlersParams(handlerId, name);
				param.Val = val;
				param.Update();
			}
			else
			{
				New(handlerId, name, val);
			}
		}

		public static void Delete(int handlerId, string name)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_handlers_params WHERE handlerId = @handlerId AND paramName = @paramName",
				Util.Param("@handlerId", handlerId), Util.Param("@paramName", name));
		}

		public static void DeleteAll(int handlerId)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_handlers_params WHERE handlerId = @handlerId", Util.Param("@handlerId", handlerId));
		}

		#endregion
	}
}
