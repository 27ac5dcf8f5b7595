using System;
using System.Data;
using System.Xml;

namespace CardioLog.API
{
	/// <summary>
	/// The page of a tree item or report, or a template (owner "DEFAULT"): its columns, prefs and the control instances
	/// laid out on it (tab_pages, tab_pages_controls).
	/// </summary>
	public class CLPage
	{
		#region Members

		private const string LayoutSql = "SELECT p.controlInstanceId, p.[column], p.[order], p.status, i.controlId, c.viewerType, c.controlType AS type, " +
			"c.description, c.title, isnull(i.prefs, c.prefs) AS prefs FROM tab_pages_controls p INNER JOIN tab_controls_instances i ON i.controlInstanceId = p.controlInstanceId " +
			"INNER JOIN tab_controls c ON c.controlId = i.controlId WHERE p.entityId = @entityId AND p.owner = @owner";

		private Guid m_EntityId;
		private string m_Owner;
		private EntityType m_Type;
		private Guid m_PageId;
		private string m_PageOwner;
		private int m_NumberOfColumns = 2;
		private string m_Prefs = "<prefs/>";

		#endregion

		#region Ctor

		/// <summary>
		/// The page of the item; a report's page is found whatever the tree asking for it.
		/// </summary>
		public CLPage(Guid entityId, string owner, EntityType type)
			: this(entityId, owner, type, Guid.Empty)
		{
		}

		/// <summary>
		/// The page of the item, or the template's page while the item has none.
		/// </summary>
		public CLPage(Guid entityId, string owner, EntityType type, Guid templateId)
		{
			m_EntityId = entityId;
			m_Owner = owner;
			m_Type = type;
			m_PageId = entityId;
			m_PageOwner = owner;
			if (!Load(entityId, owner) && templateId != Guid.Empty)
				Load(templateId, "DEFAULT");
		}

		private bool Load(Guid entityId, string owner)
		{
			DataRow[] rows = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT owner, numberOfColumns, prefs FROM tab_pages WHERE entityId = @entityId", Util.Param("@entityId", entityId)).Tables[0].Select();
			foreach (DataRow row in rows)
			{
				if (rows.Length > 1 && string.Compare(row["owner"].ToString(), owner, true) != 0)
					continue;
				m_PageId = entityId;
				m_PageOwner = row["owner"].ToString();
				m_NumberOfColumns = Convert.ToInt32(row["numberOfColumns"]);
				m_Prefs = row["prefs"].ToString();
				return true;
			}
			return false;
		}

		#endregion

		#region Props

		public int NumberOfColumns
		{
			get { return m_NumberOfColumns; }
		}

		/// <summary>
		/// The page's prefs (&lt;prefs&gt; with &lt;title&gt;, &lt;timeframe&gt;).
		/// </summary>
		public string Prefs
		{
			get { return m_Prefs; }
		}

		/// <summary>
		/// The controls on the page: controlInstanceId, column, order, status (0 inactive), controlId, viewerType, type
		/// (graph, report, details, meter), description, title, prefs.
		/// </summary>
		public DataTable Layout
		{
			get
			{
				return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, LayoutSql,
					Util.Param("@entityId", m_PageId), Util.Param("@owner", m_PageOwner)).Tables[0];
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Gives the page the template's columns, prefs and a copy of its controls, in place of its own.
		/// </summary>
		public void RestoreToDefault(Guid templateId)
		{
			Delete(m_EntityId, m_Owner);
			CLPage template = new CLPage(templateId, "DEFAULT", m_Type);
			New(m_EntityId, m_Owner, m_Type, template.NumberOfColumns, template.Prefs);
			CopyControls(templateId, "DEFAULT", m_EntityId, m_Owner, null, null);
			Load(m_EntityId, m_Owner);
		}

		/// <summary>
		/// Stores a new page with no controls.
		/// </summary>
		internal static void New(Guid entityId, string owner, EntityType type, int columns, string prefs)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_pages (entityId, owner, entityType, numberOfColumns, prefs) VALUES (@entityId, @owner, @type, @columns, @prefs)",
				Util.Param("@entityId", entityId), Util.Param("@owner", owner), Util.Param("@type", type.Id), Util.Param("@columns", columns), Util.Param("@prefs", prefs));
		}

		/// <summary>
		/// Deletes the page and its control instances.
		/// </summary>
		internal static void Delete(Guid entityId, string owner)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"DELETE FROM tab_controls_instances WHERE controlInstanceId IN (SELECT controlInstanceId FROM tab_pages_controls WHERE entityId = @entityId AND owner = @owner)",
				Util.Param("@entityId", entityId), Util.Param("@owner", owner));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_pages_controls WHERE entityId = @entityId AND owner = @owner",
				Util.Param("@entityId", entityId), Util.Param("@owner", owner));
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_pages WHERE entityId = @entityId AND owner = @owner",
				Util.Param("@entityId", entityId), Util.Param("@owner", owner));
		}

		/// <summary>
		/// Copies the source page's controls (new instances) onto the destination page, setting the given tags of each
		/// control's prefs to the given values (tags[i] = values[i]; none when null).
		/// </summary>
		internal static void CopyControls(Guid srcId, string srcOwner, Guid dstId, string dstOwner, string[] tags, string[] values)
		{
			CLPage source = new CLPage(srcId, srcOwner, EntityType.Null);
			foreach (DataRow row in source.Layout.Rows)
			{
				string prefs = row["prefs"].ToString();
				for (int i = 0; tags != null && i < tags.Length; i++)
					prefs = SetPref(prefs, tags[i], values[i]);
				string instanceId = Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
					"INSERT INTO tab_controls_instances (controlId, prefs) VALUES (@controlId, @prefs); SELECT SCOPE_IDENTITY()",
					Util.Param("@controlId", row["controlId"]), Util.Param("@prefs", prefs));
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
					"INSERT INTO tab_pages_controls (entityId, owner, controlInstanceId, [column], [order], status) VALUES (@entityId, @owner, @instanceId, @column, @order, @status)",
					Util.Param("@entityId", dstId), Util.Param("@owner", dstOwner), Util.Param("@instanceId", Convert.ToInt32(instanceId)),
					Util.Param("@column", row["column"]), Util.Param("@order", row["order"]), Util.Param("@status", row["status"]));
			}
		}

		/// <summary>
		/// The prefs with the tag (found ignoring case, else added) set to the value.
		/// </summary>
		internal static string SetPref(string prefs, string tag, string value)
		{
			XmlDocument doc = new XmlDocument();
			XmlNode node = FindPref(doc, prefs, tag);
			if (node == null)
				node = doc.DocumentElement.AppendChild(doc.CreateElement(tag));
			node.InnerText = value;
			return doc.OuterXml;
		}

		/// <summary>
		/// The value of the tag of the prefs (found ignoring case), empty when it is not there.
		/// </summary>
		internal static string GetPref(string prefs, string tag)
		{
			XmlNode node = FindPref(new XmlDocument(), prefs, tag);
			return node == null ? string.Empty : node.InnerText;
		}

		/// <summary>
		/// Loads the prefs into the document and finds the tag among its elements ignoring case (the last one), null when none.
		/// </summary>
		private static XmlNode FindPref(XmlDocument doc, string prefs, string tag)
		{
			doc.LoadXml(prefs == string.Empty ? "<prefs/>" : prefs);
			XmlNode node = null;
			foreach (XmlNode child in doc.DocumentElement.ChildNodes)
				if (string.Compare(child.Name, tag, true) == 0)
					node = child;
			return node;
		}

		/// <summary>
		/// The templates for the kind of item: EntityId, Prefs.
		/// </summary>
		public static DataTable GetAvailableTemplates(EntityType type)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT entityId AS EntityId, prefs AS Prefs FROM tab_pages WHERE owner = 'DEFAULT' AND entityType = @type", Util.Param("@type", type.Id)).Tables[0];
		}

		/// <summary>
		/// The published templates for the kind of item: EntityId, Prefs.
		/// </summary>
		public static DataTable GetPublishedTemplates(EntityType type)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT entityId AS EntityId, prefs AS Prefs FROM tab_pages WHERE owner = 'DEFAULT' AND entityType = @type AND published = 1", Util.Param("@type", type.Id)).Tables[0];
		}

		/// <summary>
		/// All templates: EntityId, entityType, prefs.
		/// </summary>
		public static DataTable Templates()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT entityId AS EntityId, entityType, prefs FROM tab_pages WHERE owner = 'DEFAULT'").Tables[0];
		}

		public static bool IsTemplatePublished(Guid templateId, EntityType type)
		{
			return Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT published FROM tab_pages WHERE owner = 'DEFAULT' AND entityId = @id", Util.Param("@id", templateId)) == "1";
		}

		public static void PublishTemplate(Guid templateId, EntityType type)
		{
			SetPublished(templateId, 1);
		}

		public static void UnPublishTemplate(Guid templateId, EntityType type)
		{
			SetPublished(templateId, 0);
		}

		private static void SetPublished(Guid templateId, int published)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "UPDATE tab_pages SET published = @published WHERE owner = 'DEFAULT' AND entityId = @id",
				Util.Param("@published", published), Util.Param("@id", templateId));
		}

		public static void DeleteTemplate(Guid templateId, EntityType type)
		{
			Delete(templateId, "DEFAULT");
		}

		/// <summary>
		/// A new template named name for the kind of item, with the columns given and a copy of the base template's
		/// controls (none when there is no base template).
		/// </summary>
		public static void CreateTemplate(EntityType type, string name, string baseTemplateId, int columns)
		{
			Guid templateId = Guid.NewGuid();
			string prefs = "<prefs/>";
			if (baseTemplateId != string.Empty)
				prefs = new CLPage(new Guid(baseTemplateId), "DEFAULT", type).Prefs;
			New(templateId, "DEFAULT", type, columns, SetPref(prefs, "title", name));
			if (baseTemplateId != string.Empty)
				CopyControls(new Guid(baseTemplateId), "DEFAULT", templateId, "DEFAULT", null, null);
		}

		/// <summary>
		/// The template's time frame (&lt;timeframe&gt; of its prefs); throws when the template is missing.
		/// </summary>
		public static string GetTemplateTimeframe(Guid templateId, EntityType type)
		{
			CLPage template = new CLPage(templateId, "DEFAULT", type);
			if (!template.Load(templateId, "DEFAULT"))
				throw new ApplicationException("Template " + templateId + " does not exist");
			return Util.GetTextNode(template.Prefs, "//timeframe");
		}

		#endregion
	}
}
