using System;
using System.Collections.Generic;
using System.Data;

namespace CardioLog.API.DirectoryServices
{
	/// <summary>
	/// A directory user as the AD agent imported it (tab_users).
	/// </summary>
	public class Users
	{
		#region Members

		private int m_UserId;
		private string m_UserAccountName;
		private string m_UserMail;

		#endregion

		#region Props

		public int UserId
		{
			get { return m_UserId; }
		}

		/// <summary>
		/// DOMAIN\sAMAccountName.
		/// </summary>
		public string UserAccountName
		{
			get { return m_UserAccountName; }
		}

		public string UserMail
		{
			get { return m_UserMail; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Users whose account name or display name contains the term, by account name. unknownFlag is not used
		/// (the callers pass false).
		/// </summary>
		public static Users[] Find(string term, bool unknownFlag)
		{
			return Select("(userAccountName LIKE '%' + @term + '%' OR userName LIKE '%' + @term + '%') ORDER BY userAccountName", term);
		}

		/// <summary>
		/// Users who have a mail address and whose mail or display name contains the term, by mail. unknownFlag is not
		/// used (the callers pass false).
		/// </summary>
		public static Users[] Resolve(string term, bool unknownFlag)
		{
			return Select("userMail <> '' AND (userMail LIKE '%' + @term + '%' OR userName LIKE '%' + @term + '%') ORDER BY userMail", term);
		}

		private static Users[] Select(string where, string term)
		{
			DataSet ds = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT userId, userAccountName, userMail FROM tab_users WHERE " + where, Util.Param("@term", term));
			List<Users> users = new List<Users>();
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				Users user = new Users();
				user.m_UserId = Convert.ToInt32(row["userId"]);
				user.m_UserAccountName = Convert.ToString(row["userAccountName"]);
				user.m_UserMail = Convert.ToString(row["userMail"]);
				users.Add(user);
			}
			return users.ToArray();
		}

		#endregion
	}
}
