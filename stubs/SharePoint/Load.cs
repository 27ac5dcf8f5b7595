// SharePoint stand-in loader, run by start.sh under Mono's csharp: creates the SharePoint databases in the SQL
// stand-in (SharePoint_Config, WSS_Content, WSS_Content_2) from the .sql files beside it, each only when it has no
// tables yet. Batches are separated by lines holding GO.
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

string dir = System.Environment.GetEnvironmentVariable("SHAREPOINT_SQL");
string server = "Data Source=127.0.0.1,1433;User ID=cardiolog;Password=cardiolog;Initial Catalog=";
foreach (string[] db in new string[][] {
	new string[] { "SharePoint_Config", "SharePoint_Config.sql" },
	new string[] { "WSS_Content", "WSS_Content.schema.sql", "WSS_Content.sql" },
	new string[] { "WSS_Content_2", "WSS_Content.schema.sql", "WSS_Content_2.sql" } })
{
	try { using (SqlConnection c = new SqlConnection(server + "master")) { c.Open(); new SqlCommand("CREATE DATABASE " + db[0], c).ExecuteNonQuery(); } }
	catch (SqlException) { }
	using (SqlConnection c = new SqlConnection(server + db[0]))
	{
		c.Open();
		try { new SqlCommand("SELECT count(*) FROM " + (db[0] == "SharePoint_Config" ? "SiteMap" : "Webs"), c).ExecuteScalar(); continue; }
		catch (SqlException) { }
		for (int i = 1; i < db.Length; i++)
			foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(dir, db[i])), @"^\s*GO\s*$", RegexOptions.Multiline))
				if (batch.Trim().Length > 0)
					new SqlCommand(batch, c).ExecuteNonQuery();
	}
}
