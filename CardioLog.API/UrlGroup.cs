using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A URL mapping (a row of tab_url_groups keyed by pattern): the pages matching the pattern are reported under the
	/// action, in the order of the mappings; allowContinue lets later mappings match too.
	/// </summary>
	public class UrlGroup
	{
		#region Members

		private string m_Pattern;
		private string m_Action;
		private bool m_AllowContinue;
		private int m_Order;
		private bool m_Default;

		#endregion

		#region Ctor

		/// <summary>
		/// Loads the mapping; throws when it is not there.
		/// </summary>
		public UrlGroup(string pattern)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT pattern, action, allowContinue, [order], [default] FROM tab_url_groups WHERE pattern = @pattern",
				Util.Param("@pattern", pattern)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Url mapping " + pattern + " does not exist");
			m_Pattern = pattern;
			m_Action = table.Rows[0]["action"].ToString();
			m_AllowContinue = Convert.ToInt32(table.Rows[0]["allowContinue"]) == 1;
			m_Order = Convert.ToInt32(table.Rows[0]["order"]);
			m_Default = Convert.ToInt32(table.Rows[0]["default"]) == 1;
		}

		#endregion

		#region Props

		public string Action
		{
			get { return m_Action; }
			set { m_Action = value; }
		}

		public bool AllowContinue
		{
			get { return m_AllowContinue; }
			set { m_AllowContinue = value; }
		}

		public int Order
		{
			get { return m_Order; }
			set { m_Order = value; }
		}

		public bool Default
		{
			get { return m_Default; }
			set { m_Default = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Stores Action, AllowContinue, Order and Default.
		/// </summary>
		public void Update()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_url_groups SET action = @action, allowContinue = @allowContinue, [order] = @order, [default] = @default WHERE pattern = @pattern",
				Util.Param("@action", m_Action), Util.Param("@allowContinue", m_AllowContinue ? 1 : 0), Util.Param("@order", m_Order),
				Util.Param("@default", m_Default ? 1 : 0), Util.Param("@pattern", m_Pattern));
		}

		/// <summary>
		/// Adds a mapping; a pattern already there fails with SqlException 2627.
		/// </summary>
		public static void New(string pattern, string action, bool allowContinue, int order, bool isDefault)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_url_groups (pattern, action, allowContinue, [order], [default]) VALUES (@pattern, @action, @allowContinue, @order, @default)",
				Util.Param("@pattern", pattern), Util.Param("@action", action), Util.Param("@allowContinue", allowContinue ? 1 : 0),
				Util.Param("@order", order), Util.Param("@default", isDefault ? 1 : 0));
		}

		public static void Delete(string pattern)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_url_groups WHERE pattern = @pattern", Util.Param("@pattern", pattern));
		}

		/// <summary>
		/// All mappings in their order: one table with the columns pattern, action, allowContinue, order and default
		/// (the flags 0 or 1).
		/// </summary>
		public static DataSet Dataset()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT pattern, action, allowContinue, [order], [default] FROM tab_url_groups ORDER BY [order], pattern");
		}

		#endregion
	}
}
