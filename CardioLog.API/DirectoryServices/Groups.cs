using System;
using System.Collections.Generic;
using System.Data;

namespace CardioLog.API.DirectoryServices
{
	/// <summary>
	/// A directory group as the AD agent imported it from its users' memberships (tab_groups).
	/// </summary>
	public class Groups
	{
		#region Members

		private int m_GroupId;
		private string m_GroupName;
		private string m_GroupMail;

		#endregion

		#region Props

		public int GroupId
		{
			get { return m_GroupId; }
		}

		/// <summary>
		/// DOMAIN\group name.
		/// </summary>
		public string GroupName
		{
			get { return m_GroupName; }
		}

		public string GroupMail
		{
			get { return m_GroupMail; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Groups whose name contains the term, by name. unknownFlag is not used (the callers pass false).
		/// </summary>
		public static Groups[] Find(string term, bool unknownFlag)
		{
			return Select("groupName LIKE '%' + @term + '%' ORDER BY groupName", term);
		}

		/// <summary>
		/// Groups that have a mail address and whose mail or name contains the term, by mail. unknownFlag is not used
		/// (the callers pass false).
		/// </summary>
		public static Groups[] Resolve(string term, bool unknownFlag)
		{
			return Select("groupMail <> '' AND (groupMail LIKE '%' + @term + '%' OR groupName LIKE '%' + @term + '%') ORDER BY groupMail", term);
		}

		private static Groups[] Select(string where, string term)
		{
			DataSet ds = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT groupId, groupName, groupMail FROM tab_groups WHERE " + where, Util.Param("@term", term));
			List<Groups> groups = new List<Groups>();
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				Groups group = new Groups();
				group.m_GroupId = Convert.ToInt32(row["groupId"]);
				group.m_GroupName = Convert.ToString(row["groupName"]);
				group.m_GroupMail = Convert.ToString(row["groupMail"]);
				groups.Add(group);
			}
			return groups.ToArray();
		}

		#endregion
	}
}
