using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// One product setting, a row of tab_settings keyed by section and key.
	/// </summary>
	public class GlobalSettings
	{
		#region Members

		private string m_Section;
		private string m_Key;
		private string m_Value;

		#endregion

		#region Ctor

		/// <summary>
		/// Loads the setting; throws when it is not there.
		/// </summary>
		public GlobalSettings(string section, string key)
		{
			m_Section = section;
			m_Key = key;
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT value FROM tab_settings WHERE section = @section AND [key] = @key",
				Util.Param("@section", section), Util.Param("@key", key)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Setting " + section + "/" + key + " does not exist");
			m_Value = table.Rows[0][0] == DBNull.Value ? string.Empty : (string)table.Rows[0][0];
		}

		#endregion

		#region Props

		public string Value
		{
			get { return m_Value; }
			set { m_Value = value; }
		}

		/// <summary>
		/// The least length of an adaptor's one-line reply that holds a portal tree (setting OMAgent/SP2007TreeMinLength).
		/// </summary>
		public static int SP2007TreeMinLength
		{
			get { return int.Parse(Get("OMAgent", "SP2007TreeMinLength")); }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stores Value.
		/// </summary>
		public void Update()
		{
			Set(m_Section, m_Key, m_Value);
		}

		/// <summary>
		/// The setting's value, empty when it is not there.
		/// </summary>
		public static string Get(string section, string key)
		{
			return Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT value FROM tab_settings WHERE section = @section AND [key] = @key",
				Util.Param("@section", section), Util.Param("@key", key)) ?? string.Empty;
		}

		/// <summary>
		/// Stores the setting, adding it when it is not there.
		/// </summary>
		public static void Set(string section, string key, string value)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.StoredProcedure, "stp_settings_set",
				Util.Param("@section", section), Util.Param("@key", key), Util.Param("@value", value));
		}

		#endregion
	}
}
