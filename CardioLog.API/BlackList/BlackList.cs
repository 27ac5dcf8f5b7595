using System.Data;
using System.Text;

namespace CardioLog.API.BlackList
{
	/// <summary>
	/// The users and client addresses whose events are not processed (tab_black_list).
	/// </summary>
	public static class BlackList
	{
		#region Methods

		/// <summary>
		/// A T-SQL condition, in parentheses, on the event columns username and ip that matches the black-listed
		/// events; "" when the list is empty.
		/// </summary>
		public static string GetBlackListFilter()
		{
			StringBuilder filter = new StringBuilder();
			foreach (DataRow row in Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT username, ip FROM tab_black_list").Tables[0].Rows)
			{
				foreach (string column in new string[] { "username", "ip" })
				{
					if (row[column] is string && (string)row[column] != string.Empty)
						filter.Append(filter.Length == 0 ? "(" : " OR ").Append(column).Append(" = N'")
							.Append(((string)row[column]).Replace("'", "''")).Append("'");
				}
			}
			return filter.Length == 0 ? string.Empty : filter.Append(")").ToString();
		}

		#endregion
	}
}
