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

		private string m_Directory;

		#endregion

		private Management(DataRow row)
		{
			m_Directory = row["directory"] == DBNull.Value ? string.Empty
				: Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, row["directory"].ToString()));
		}

		#region Props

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
				"SELECT directory FROM tab_management WHERE componentType = @type ORDER BY id", Util.Param("@type", (int)type)).Tables[0].Rows)
				list.Add(new Management(row));
			return (Management[])list.ToArray(typeof(Management));
		}

		#endregion
	}
}
