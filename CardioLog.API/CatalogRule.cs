using System;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// A rule of the catalogue (tab_rules): what a control counts. Rules are attached to controls in an order
	/// (tab_controls_rules).
	/// </summary>
	public class CatalogRule
	{
		#region Members

		private int m_Id;
		private string m_Name;
		private int m_Type;
		private int m_EventType;
		private int m_UserLogMethod;
		private int m_EntityLogMethod;
		private string m_EntityInfo;
		private string m_Prefs;

		#endregion

		#region Ctor

		public CatalogRule()
		{
		}

		/// <summary>
		/// Loads the rule; throws when it is not there.
		/// </summary>
		public CatalogRule(int ruleId)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT * FROM tab_rules WHERE ruleId = @id", Util.Param("@id", ruleId)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Rule " + ruleId + " does not exist");
			Load(table.Rows[0]);
		}

		/// <summary>
		/// A rule from a row of DataSet().
		/// </summary>
		public CatalogRule(DataRow row)
		{
			Load(row);
		}

		private void Load(DataRow row)
		{
			m_Id = Convert.ToInt32(row["ruleId"]);
			m_Name = row["title"].ToString();
			m_Type = Convert.ToInt32(row["ruleType"]);
			m_EventType = Convert.ToInt32(row["eventType"]);
			m_UserLogMethod = Convert.ToInt32(row["userLogMethod"]);
			m_EntityLogMethod = Convert.ToInt32(row["entityLogMethod"]);
			m_EntityInfo = row["entityInfo"].ToString();
			m_Prefs = row["prefs"].ToString();
		}

		#endregion

		#region Props

		public int Id
		{
			get { return m_Id; }
			set { m_Id = value; }
		}

		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}

		public int Type
		{
			get { return m_Type; }
			set { m_Type = value; }
		}

		public int EventType
		{
			get { return m_EventType; }
			set { m_EventType = value; }
		}

		public int UserLogMethod
		{
			get { return m_UserLogMethod; }
			set { m_UserLogMethod = value; }
		}

		public int EntityLogMethod
		{
			get { return m_EntityLogMethod; }
			set { m_EntityLogMethod = value; }
		}

		public string EntityInfo
		{
			get { return m_EntityInfo; }
			set { m_EntityInfo = value; }
		}

		public string Prefs
		{
			get { return m_Prefs; }
			set { m_Prefs = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Deletes the rule and detaches it from every control.
		/// </summary>
		public void Delete()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_controls_rules WHERE ruleId = @id", Util.Param("@id", m_Id));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_rules WHERE ruleId = @id", Util.Param("@id", m_Id));
		}

		/// <summary>
		/// Attaches the rule to the control at the given order.
		/// </summary>
		public void AttachToParent(int controlId, int order)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_controls_rules (controlId, ruleId, [order]) VALUES (@controlId, @id, @order)",
				Util.Param("@controlId", controlId), Util.Param("@id", m_Id), Util.Param("@order", order));
		}

		public void DetachFromParent(int controlId)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_controls_rules WHERE controlId = @controlId AND ruleId = @id",
				Util.Param("@controlId", controlId), Util.Param("@id", m_Id));
		}

		/// <summary>
		/// Stores the rule's fields.
		/// </summary>
		public void Update()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_rules SET title = @title, ruleType = @type, eventType = @eventType, userLogMethod = @userLogMethod, " +
				"entityLogMethod = @entityLogMethod, entityInfo = @entityInfo, prefs = @prefs WHERE ruleId = @id",
				Util.Param("@title", m_Name), Util.Param("@type", m_Type), Util.Param("@eventType", m_EventType),
				Util.Param("@userLogMethod", m_UserLogMethod), Util.Param("@entityLogMethod", m_EntityLogMethod),
				Util.Param("@entityInfo", m_EntityInfo), Util.Param("@prefs", m_Prefs), Util.Param("@id", m_Id));
		}

		/// <summary>
		/// The catalogue entries (rows for CatalogControl(DataRow)) of the controls this rule is attached to.
		/// </summary>
		public DataSet GetControls()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				Catalog.EntriesSql + "INNER JOIN tab_controls_rules cr ON cr.controlId = c.controlId WHERE cr.ruleId = @id ORDER BY c.controlId",
				Util.Param("@id", m_Id));
		}

		/// <summary>
		/// All rules, in Tables[0].
		/// </summary>
		public static DataSet DataSet()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, "SELECT * FROM tab_rules ORDER BY ruleId");
		}

		/// <summary>
		/// Sets the existing rule id to the given fields and attaches it to the control parentId.
		/// </summary>
		public static CatalogRule Add(int id, string title, int order, int parentId, int type, int eventType, int userLogMethod,
			int entityLogMethod, string entityInfo, string prefs)
		{
			CatalogRule rule = new CatalogRule(id);
			rule.Set(title, type, eventType, userLogMethod, entityLogMethod, entityInfo, prefs);
			rule.Update();
			rule.AttachToParent(parentId, order);
			return rule;
		}

		/// <summary>
		/// Creates a rule and attaches it to the control parentId when there is one (0 = none).
		/// </summary>
		public static CatalogRule New(string title, int order, int parentId, int type, int eventType, int userLogMethod,
			int entityLogMethod, string entityInfo, string prefs, bool custom)
		{
			CatalogRule rule = new CatalogRule();
			rule.Set(title, type, eventType, userLogMethod, entityLogMethod, entityInfo, prefs);
			rule.m_Id = Convert.ToInt32(Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_rules (ruleType, eventType, userLogMethod, entityLogMethod, entityInfo, prefs, title, custom) " +
				"VALUES (@type, @eventType, @userLogMethod, @entityLogMethod, @entityInfo, @prefs, @title, @custom); SELECT SCOPE_IDENTITY()",
				Util.Param("@type", type), Util.Param("@eventType", eventType), Util.Param("@userLogMethod", userLogMethod),
				Util.Param("@entityLogMethod", entityLogMethod), Util.Param("@entityInfo", entityInfo), Util.Param("@prefs", prefs),
				Util.Param("@title", title), Util.Param("@custom", custom ? 1 : 0)));
			if (parentId > 0)
				rule.AttachToParent(parentId, order);
			return rule;
		}

		private void Set(string title, int type, int eventType, int userLogMethod, int entityLogMethod, string entityInfo, string prefs)
		{
			m_Name = title;
			m_Type = type;
			m_EventType = eventType;
			m_UserLogMethod = userLogMethod;
			m_EntityLogMethod = entityLogMethod;
			m_EntityInfo = entityInfo;
			m_Prefs = prefs;
		}

		#endregion
	}
}
