using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using CardioLog.API;
using CardioLog.Services.SystemServices;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Active Directory: the ADTree export page, the AD agent's import and the console's lookup, against
	/// the directory stand-in (domain corp.example, NetBIOS name CORP, every password "passw0rd").
	/// </summary>
	public class DirectoryTests
	{
		const string Export = "ADTree/default.aspx?connstr=corp.example&u=administrator&p=passw0rd";
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		static XmlDocument Xml(string text)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(text.TrimStart('\uFEFF'));
			return doc;
		}

		static List<string> Accounts(XmlDocument doc)
		{
			List<string> accounts = new List<string>();
			foreach (XmlNode node in doc.SelectNodes("//user/accountName"))
				accounts.Add(node.InnerText);
			accounts.Sort();
			return accounts;
		}

		static object Call(object target, string method, params object[] args)
		{
			try
			{
				return target.GetType().GetMethod(method, Private).Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}

		static object NewLoader()
		{
			return Activator.CreateInstance(typeof(ADAgent).GetNestedType("ADLoader", BindingFlags.NonPublic), true);
		}

		/// <summary>
		/// The agent's steps behind its licence check: the users of the OUs ldapOUs (Engineering; none: the whole directory)
		/// straight over LDAP and those of the OUs pageOUs (Sales; null: none) through the ADTree page, into one users file,
		/// validated, loaded into tab_users_load and persisted (into emptied tables when reset), the page called with
		/// pagePassword and the users' alias the property alias (null: the parameter not set).
		/// </summary>
		static void Import(bool reset, string ldapOUs = "Engineering", string pageOUs = "Sales", string pagePassword = "passw0rd", string alias = "sAMAccountName")
		{
			ADAgent agent = new ADAgent();
			NameValueCollection parameters = new NameValueCollection();
			parameters["verbose"] = "0";
			parameters["userAlias"] = alias;
			agent.InitParameters(parameters);
			string file = Path.Combine(Path.GetTempPath(), "DirectoryTests.xml");
			XmlTextWriter writer;
			// Mono's LDAP client now and then fails a search with a NullReferenceException of its own: up to 3 tries, each
			// into the file afresh (a failed try leaves its tree open)
			for (int i = 0; ; i++)
			{
				writer = new XmlTextWriter(file, Encoding.UTF8);
				typeof(ADAgent).GetField("xmlWriter", Private).SetValue(agent, writer);
				writer.WriteStartElement("ad");
				try { Call(agent, "createTree", "corp.example", "CORP", "administrator", "passw0rd", alias, ldapOUs); break; }
				catch (NullReferenceException) { writer.Close(); if (i == 2) throw; }
			}
			if (pageOUs != null)
				Call(agent, "buildXml", Site.Root + "ADTree/default.aspx", "corp.example", "CORP", "administrator", pagePassword, pageOUs);
			writer.WriteEndElement();
			writer.Close();

			if (reset)
				foreach (string table in new string[] { "tab_users_groups", "tab_groups", "tab_users" })
					Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM " + table);
			object loader = NewLoader();
			Call(loader, "Load", file);
			Call(loader, "Refresh");
		}

		/// <summary>
		/// The groups of the imported user, by name.
		/// </summary>
		static DataTable Groups(string account)
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT g.groupName FROM tab_users_groups ug, tab_users u, tab_groups g WHERE ug.userId = u.userId AND ug.groupId = g.groupId " +
				"AND u.userAccountName = @account ORDER BY g.groupName", Util.Param("@account", account)).Tables[0];
		}

		[Fact]
		public void ADTreeExport()
		{
			XmlDocument all = Xml(Site.Get(Export + "&d=CORP&alias=sAMAccountName"));
			Assert.Equal(new List<string> { "CORP\\administrator", "CORP\\alice", "CORP\\bob", "CORP\\carol", "CORP\\dave" }, Accounts(all));
			XmlNode alice = all.SelectSingleNode("//user[accountName='CORP\\alice']");
			Assert.Equal("Alice Archer", alice["displayName"].InnerText);
			Assert.Equal("alice", alice["userAlias"].InnerText);
			Assert.Equal("alice@corp.example", alice["userMail"].InnerText);
			Assert.Equal("CORP\\Domain Users;CORP\\Engineers;CORP\\Managers", alice["memberOf"].InnerText);

			// one OU, without a domain: its NetBIOS name comes from the directory's partitions; Dave's primary group is 514
			XmlDocument sales = Xml(Site.Get(Export + "&dn=Sales"));
			Assert.Equal(new List<string> { "CORP\\carol", "CORP\\dave" }, Accounts(sales));
			XmlNode dave = sales.SelectSingleNode("//user[accountName='CORP\\dave']");
			Assert.Equal("Dave Dunn", dave["displayName"].InnerText);
			Assert.Equal("CORP\\Domain Guests;CORP\\Sales Team", dave["memberOf"].InnerText);
			// a user in no group keeps his primary group
			Assert.Equal("CORP\\Domain Users", all.SelectSingleNode("//user[accountName='CORP\\administrator']/memberOf").InnerText);
			// a wrong password answers the error alone, not the tree begun before it
			Assert.Equal("<log><status id='-1'><![CDATA[Invalid Credentials]]></status></log>",
				Site.Get("ADTree/default.aspx?connstr=corp.example&d=CORP&u=administrator&p=wrong&dn=Sales"));
		}

		[Fact]
		public void ADTreeTestMode()
		{
			// the AD source editor's Test button sends these parameters (Management/Services/ADAgent.ascx.cs testParams)
			Assert.Equal("<log><status id='0'><![CDATA[Test connection for corp.example finished successfully.]]></status></log>",
				Site.Get("ADTree/default.aspx?mode=test&connstr=corp.example&d=CORP&u=administrator&p=passw0rd&dn=CORP"));
			Assert.Equal("<log><status id='-1'><![CDATA[Test connection failed with error: Invalid Credentials]]></status></log>",
				Site.Get("ADTree/default.aspx?mode=test&connstr=corp.example&d=CORP&u=administrator&p=wrong&dn=CORP"));
			Assert.Contains("<status id='-1'><![CDATA[Missing active directory connection string parameter]]>", Site.Get("ADTree/default.aspx?mode=test"));
		}

		[Fact]
		public void ADAgentImport()
		{
			Import(true);
			DataTable users = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT userAccountName, userName, userAlias, userMail FROM tab_users ORDER BY userAccountName").Tables[0];
			Assert.Equal(4, users.Rows.Count);
			Assert.Equal(new object[] { "CORP\\alice", "Alice Archer", "alice", "alice@corp.example" }, users.Rows[0].ItemArray);
			// through the ADTree page, which gets the values as they are (the agent lower-cases only the page's URL)
			Assert.Equal(new object[] { "CORP\\carol", "Carol Clark", "carol", "carol@corp.example" }, users.Rows[2].ItemArray);
			DataTable daves = Groups("CORP\\dave");
			Assert.Equal(2, daves.Rows.Count);
			Assert.Equal("CORP\\Domain Guests", daves.Rows[0][0]);
			Assert.Equal("CORP\\Sales Team", daves.Rows[1][0]);

			// a second run updates the users in place and adds no membership twice
			Import(false);
			Assert.Equal("4", Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT count(*) FROM tab_users"));
			Assert.Equal("10", Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT count(*) FROM tab_users_groups"));

			// the whole directory over LDAP, with no alias parameter: a user in no group keeps his primary group, none an alias
			Import(false, string.Empty, null, alias: null);
			Assert.Equal("CORP\\Domain Users", Groups("CORP\\administrator").Rows[0][0]);
			Assert.Equal("0", Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT count(*) FROM tab_users WHERE userAlias <> ''"));
		}

		[Fact]
		public void ADAgentRejectsErrorsAndRunsOnlyLicensed()
		{
			// the ADTree page's error answer, copied into the users file, fails the schema with the page's message
			string file = Path.Combine(Path.GetTempPath(), "DirectoryTests.error.xml");
			File.WriteAllText(file, "<ad><log><status id='-1'><![CDATA[Test connection failed]]></status></log></ad>");
			ApplicationException error = Assert.Throws<ApplicationException>(() => Call(NewLoader(), "Load", file));
			Assert.Equal("Loading AD xml failed with error:Test connection failed", error.Message);
			// the agent sends the page the password in the body: a listener sees the other values alone, as given; the page
			// refuses a wrong one
			using (Listener listener = new Listener("<tree />"))
			{
				ADAgent sender = new ADAgent();
				sender.InitParameters(new NameValueCollection { { "verbose", "0" }, { "userAlias", "sAMAccountName" } });
				typeof(ADAgent).GetField("xmlWriter", Private).SetValue(sender, new XmlTextWriter(new StringWriter()));
				Call(sender, "buildXml", listener.Url + "ADTree/default.aspx", "corp.example", "CORP", "administrator", "passw0rd", "Sales");
				Assert.Equal("?connstr=corp.example&d=CORP&u=administrator&alias=sAMAccountName&dn=Sales", listener.Queries[0]);
			}
			error = Assert.Throws<ApplicationException>(() => Import(false, pagePassword: "wrong"));
			Assert.Equal("Loading AD xml failed with error:Invalid Credentials", error.Message);

			// the licensing stand-in holds no licence: the run stops at the check and logs it as an error
			Logged log = new Logged();
			ADAgent agent = new ADAgent();
			agent.LogService = log;
			agent.InitParameters(new NameValueCollection());
			agent.TimerElapsed(null);
			Assert.StartsWith("True Exception: Missing or invalid product license.", log.Text);
		}

		[Fact]
		public void QueryADLookup()
		{
			Import(true);
			string users = Site.Get("CardioLogLite/Data/QueryAD.aspx?type=1&term=Alice");
			Assert.Matches("^<results><result type='user' id='\\d+'><!\\[CDATA\\[CORP\\\\alice\\]\\]></result></results>$", users);
			string groups = Site.Get("CardioLogLite/Data/QueryAD.aspx?term=Engineers");
			Assert.Matches("^<results><result type='group' id='\\d+'><!\\[CDATA\\[CORP\\\\Engineers\\]\\]></result></results>$", groups);
			string mail = Site.Get("CardioLogLite/Data/QueryAD.aspx?type=3&term=carol");
			Assert.Matches("^<results><result type='user' id='\\d+'><!\\[CDATA\\[carol@corp.example\\]\\]></result></results>$", mail);
			Assert.Contains("<form", Site.Get("CardioLogLite/ReportCenter/ADChooser.aspx"));
		}

		/// <summary>
		/// The scheduling service's side of a handler's log: the last line written, with its error flag.
		/// </summary>
		class Logged : IService
		{
			public string Text = string.Empty;
			public void WriteToLog(int handlerId, string message, bool isError = false) { Text = isError + " " + message; }
			public void ClipLogFile(int serviceId) { }
			public void ClipLogFile(int serviceId, string logFilePath) { }
		}
	}
}
