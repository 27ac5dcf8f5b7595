using System;
using System.Collections;
using System.Data;
using System.IO;

namespace CardioLog.API.SystemSettings
{
	/// <summary>
	/// An installed component of the product (a row of tab_management).
	/// </summary>
	public class Management
	{
		#region Types

		/// <summary>
		/// The kinds of components; Agent/Agents and Adaptor/SP2007Adaptor are two names of one kind.
		/// </summary>
		public enum ComponentType { Web = 0, Agent = 1, Agents = 1, EventCollector = 2, Adaptor = 3, SP2007Adaptor = 3, API = 4, Tree = 5 }

		#endregion

		#region Members

		private const string Select = "SELECT id, name, description, url, serverName, testDate, directory FROM tab_management ";
		private int m_Id;
		private string m_Name;
		private string m_Description;
		private string m_Url;
		private string m_ServerName;
		private object m_TestDate;
		private string m_Directory;

		#endregion

		/// <summary>
		/// Loads the component with the id.
		/// </summary>
		public Management(int id)
			: this(Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, Select + "WHERE id = @id", Util.Param("@id", id)).Tables[0].Rows[0])
		{
		}

		private Management(DataRow row)
		{
			m_Id = (int)row["id"];
			m_Name = (string)row["name"];
			m_Description = row["description"] as string ?? string.Empty;
			m_Url = row["url"] as string ?? string.Empty;
			m_ServerName = row["serverName"] as string ?? string.Empty;
			m_TestDate = row["testDate"] == DBNull.Value ? null : row["testDate"];
			m_Directory = row["directory"] == DBNull.Value ? string.Empty
				: Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, row["directory"].ToString()));
		}

		#region Props

		public int Id
		{
			get { return m_Id; }
		}

		/// <summary>
		/// The component's name, also the last segment of its Url.
		/// </summary>
		public string Name
		{
			get { return m_Name; }
		}

		public string Description
		{
			get { return m_Description; }
		}

		/// <summary>
		/// The component's base URL (http[s]://host[:port]/Name, no trailing slash).
		/// </summary>
		public string Url
		{
			get { return m_Url; }
			set { m_Url = value; }
		}

		/// <summary>
		/// The host name in Url.
		/// </summary>
		public string ServerName
		{
			get { return m_ServerName; }
			set { m_ServerName = value; }
		}

		/// <summary>
		/// When the component was last tested successfully.
		/// </summary>
		public DateTime TestDate
		{
			set { m_TestDate = value; }
		}

		/// <summary>
		/// The component's folder; a relative one is taken from the running program's folder.
		/// </summary>
		public string Directory
		{
			get { return m_Directory; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The components of the kind.
		/// </summary>
		public static Management[] Get(ComponentType type)
		{
			ArrayList list = new ArrayList();
			foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				Select + "WHERE componentType = @type ORDER BY id", Util.Param("@type", (int)type)).Tables[0].Rows)
				list.Add(new Management(row));
			return (Management[])list.ToArray(typeof(Management));
		}

		/// <summary>
		/// Stores Url, ServerName and TestDate.
		/// </summary>
		public void Update()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"UPDATE tab_management SET url = @url, serverName = @serverName, testDate = @testDate WHERE id = @id",
				Util.Param("@url", m_Url), Util.Param("@serverName", m_ServerName), Util.Param("@testDate", m_TestDate), Util.Param("@id", m_Id));
		}

		#endregion
	}
}
