using System;
using System.Collections;
using System.Data;

namespace CardioLog.API
{
	/// <summary>
	/// The name of a SharePoint site or list template (a row of tab_sharepoint_templates keyed by template,
	/// configuration and language), and the table of all of them for the adaptor.
	/// </summary>
	public class SharepointTemplates
	{
		#region Members

		private int m_Template;
		private int m_Configuration;
		private int m_Language;
		private string m_Name;
		private Hashtable m_Templates;

		#endregion

		#region Ctor

		/// <summary>
		/// Loads the template's row; throws when it is not there.
		/// </summary>
		public SharepointTemplates(int template, int configuration, int language)
		{
			m_Template = template;
			m_Configuration = configuration;
			m_Language = language;
			m_Name = Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT name FROM tab_sharepoint_templates WHERE template = @template AND configuration = @configuration AND language = @language",
				Util.Param("@template", template), Util.Param("@configuration", configuration), Util.Param("@language", language));
			if (m_Name == null)
				throw new ApplicationException("SharePoint template " + language + "_" + template + "_" + configuration + " does not exist");
		}

		/// <summary>
		/// Loads every template name into Templates. The names are shared by every profile of the adaptor.
		/// </summary>
		public SharepointTemplates(string profile)
		{
			m_Templates = new Hashtable();
			foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT template, configuration, language, name FROM tab_sharepoint_templates").Tables[0].Rows)
				m_Templates[row["language"] + "_" + row["template"] + "_" + row["configuration"]] = row["name"].ToString();
		}

		private SharepointTemplates(int template, int configuration, int language, string name)
		{
			m_Template = template;
			m_Configuration = configuration;
			m_Language = language;
			m_Name = name;
		}

		#endregion

		#region Props

		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}

		/// <summary>
		/// The names keyed by "language_template_configuration" (a list's template is -1 and its configuration is the
		/// list's server template).
		/// </summary>
		public Hashtable Templates
		{
			get { return m_Templates; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// A template not stored yet; Update stores it.
		/// </summary>
		public static SharepointTemplates New(int template, int configuration, int language, string name)
		{
			return new SharepointTemplates(template, configuration, language, name);
		}

		/// <summary>
		/// Stores the name, adding the row when it is not there.
		/// </summary>
		public void Update()
		{
			if (Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_sharepoint_templates SET name = @name WHERE template = @template AND configuration = @configuration AND language = @language",
				Util.Param("@name", m_Name), Util.Param("@template", m_Template), Util.Param("@configuration", m_Configuration), Util.Param("@language", m_Language)) == 0)
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
					"INSERT INTO tab_sharepoint_templates (template, configuration, language, name) VALUES (@template, @configuration, @language, @name)",
					Util.Param("@name", m_Name), Util.Param("@template", m_Template), Util.Param("@configuration", m_Configuration), Util.Param("@language", m_Language));
		}

		#endregion
	}
}
