using System.Data;
using System.Data.SqlClient;
using CardioLog.API;

namespace Tests
{
	/// <summary>
	/// The CardioLog database, for the tests' own rows and checks: T-SQL with its parameters given as name, value pairs.
	/// </summary>
	public static class Database
	{
		public static void Sql(string sql, params object[] nameValues)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, sql, Parameters(nameValues));
		}

		public static DataRowCollection Rows(string sql, params object[] nameValues)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text, sql, Parameters(nameValues)).Tables[0].Rows;
		}

		static SqlParameter[] Parameters(object[] nameValues)
		{
			SqlParameter[] parameters = new SqlParameter[nameValues.Length / 2];
			for (int i = 0; i < parameters.Length; i++)
				parameters[i] = Util.Param((string)nameValues[2 * i], nameValues[2 * i + 1]);
			return parameters;
		}
	}
}
