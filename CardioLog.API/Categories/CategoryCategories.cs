using System;
using System.Data;

namespace CardioLog.API.Categories
{
	/// <summary>
	/// A user category (e.g. Department): a row of tab_categories, whose values users belong to.
	/// </summary>
	public class CategoryCategories
	{
		#region Members

		private int m_CategoryId;
		private string m_CategoryDisplayName;

		#endregion

		private CategoryCategories(DataRow row)
		{
			m_CategoryId = Convert.ToInt32(row["categoryId"]);
			m_CategoryDisplayName = row["categoryDisplayName"].ToString();
		}

		#region Props

		public int CategoryId
		{
			get { return m_CategoryId; }
		}

		public string CategoryDisplayName
		{
			get { return m_CategoryDisplayName; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Every category, by display name.
		/// </summary>
		public static CategoryCategories[] All()
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT categoryId, categoryDisplayName FROM tab_categories ORDER BY categoryDisplayName").Tables[0];
			CategoryCategories[] all = new CategoryCategories[table.Rows.Count];
			for (int i = 0; i < all.Length; i++)
				all[i] = new CategoryCategories(table.Rows[i]);
			return all;
		}

		/// <summary>
		/// The category; throws when it is not there.
		/// </summary>
		public static CategoryCategories CategoryById(int id)
		{
			DataTable table = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT categoryId, categoryDisplayName FROM tab_categories WHERE categoryId = @id", Util.Param("@id", id)).Tables[0];
			if (table.Rows.Count == 0)
				throw new ApplicationException("Category " + id + " does not exist");
			return new CategoryCategories(table.Rows[0]);
		}

		/// <summary>
		/// The category's values whose name contains term.
		/// </summary>
		public CategoryValues[] Search(string term)
		{
			return CategoryValues.Find(m_CategoryId, "valueName LIKE @term", "%" + term + "%");
		}

		/// <summary>
		/// The category's values named exactly value.
		/// </summary>
		public CategoryValues[] SearchExact(string value)
		{
			return CategoryValues.Find(m_CategoryId, "valueName = @term", value);
		}

		#endregion
	}
}
