/*
 * Holds one value of a user category. Find backs CategoryCategories.Search and SearchExact: it
 * filters tab_category_values by category id and a condition on @term, and returns the matches
 * ordered by name.
 */
using System;
using System.Data;

namespace CardioLog.API.Categories
{
	/// <summary>
	/// A value of a user category (a row of tab_category_values); tab_category_values_users holds its users.
	/// </summary>
	public class CategoryValues
	{
		#region Members

		private int m_ValueId;
		private string m_ValueName;

		#endregion

		private CategoryValues(DataRow row)
		{
			m_ValueId = Convert.ToInt32(row["valueId"]);
			m_ValueName = row["valueName"].ToString();
		}

		#region Props

		public int ValueId
		{
			get { return m_ValueId; }
		}

		public string ValueName
		{
			get { return m_ValueName; }
		}

		#endregion

		internal static CategoryValues[] Find(int categoryId, string condition, string term)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT valueId, valueName FROM tab_category_values WHERE categoryId = @categoryId AND " + condition + " ORDER BY valueName",
				Util.Param("@categoryId", categoryId), Util.Param("@term", term)).Tables[0];
			// The array is empty, not null, when nothing matches.
			CategoryValues[] values = new CategoryValues[table.Rows.Count];
			for (int i = 0; i < values.Length; i++)
				values[i] = new CategoryValues(table.Rows[i]);
			return values;
		}
	}
}
