/*
 * Drives the configuration wizard steps, the agent and adaptor set-up pages and the adaptor
 * self-test over HTTP, then checks their HTML or XML answers, the files they change (the CORE.JS
 * copies under LAYOUTS, the adaptor's web.config) and the settings and tables they write. Every
 * postback goes through PostBack, which copies the hidden fields of the page answer it is given
 * into the form, so each post must be made against the page the request before it returned. Tests
 * that rewrite the adaptor's web.config, tab_management, tab_handlers or the scheduling service
 * put them back in finally blocks. Wizard settings and CORE.JS are left as the tests leave them,
 * so a test that needs a clean start sets them first.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using CardioLog.API;
using Xunit;
using static Tests.Database;

namespace Tests
{
	/// <summary>
	/// The configuration wizard (the console's Configuration/Step1..5), the agent and adaptor set-up pages and the adaptor self-test
	/// (DalteRel), against the SharePoint server stand-in (start.sh: registry, TEMPLATE folder) and its databases.
	/// </summary>
	public class WizardTests
	{
		/// <summary>
		/// The LAYOUTS folder of the run tree, which holds one folder per language id; ResetCoreJs
		/// and the Step2 test touch only 1033 and 1036.
		/// </summary>
		static readonly string Layouts = Path.Combine(Site.Repository, ".run", "SharePoint", "12", "TEMPLATE", "LAYOUTS");
		/// <summary>
		/// Step3 and the adaptor set-up page rewrite this file, so each test that saves through
		/// them reads it first and writes it back in a finally block.
		/// </summary>
		static readonly string AdaptorConfig = Path.Combine(Site.Repository, "SP2007Tree", "web", "web.config");

		/// <summary>
		/// Posts the form of the page (as the previous answer rendered it) back with the fields given; a button is a
		/// field (name = its text), a LinkButton the event target.
		/// </summary>
		static string PostBack(string path, string page, NameValueCollection fields)
		{
			// The pattern only matches hidden inputs whose name is two underscores followed by
			// capital letters, such as __VIEWSTATE, with the attributes in the order type, name,
			// id, value. A field the caller already set, such as __EVENTTARGET, is not
			// overwritten. Values are HTML-decoded because the page encodes them inside the
			// attribute.
			foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				if (fields[hidden.Groups[1].Value] == null)
					fields[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
			// UploadValues sends the fields as a form-encoded POST and the reply bytes are read as
			// UTF-8. An error status throws a WebException, which fails the test.
			using (WebClient client = new WebClient())
				return Encoding.UTF8.GetString(client.UploadValues(Site.Root + path, fields));
		}

		/// <summary>
		/// Pairs are read as name, value, name, value. An odd count throws on the last name, and a
		/// repeated name keeps the later value because the indexer replaces it.
		/// </summary>
		static NameValueCollection Fields(params string[] pairs)
		{
			NameValueCollection fields = new NameValueCollection();
			for (int i = 0; i < pairs.Length; i += 2)
				fields[pairs[i]] = pairs[i + 1];
			return fields;
		}

		static void ResetCoreJs()
		{
			// Each language folder is emptied, including the CORE.JS.2* backups that Step2 leaves,
			// and gets a fresh copy of the untracked CORE.JS. The Assert.Single on backups and the
			// marker count in the Step2 test rely on this.
			foreach (string lcid in new string[] { "1033", "1036" })
			{
				foreach (string file in Directory.GetFiles(Path.Combine(Layouts, lcid)))
					File.Delete(file);
				File.Copy(Path.Combine(Site.Repository, "stubs", "SharePoint", "CORE.JS"), Path.Combine(Layouts, lcid, "CORE.JS"));
			}
		}

		[Fact]
		public void WizardOpensAndFinishes()
		{
			// The pattern takes the first input tag naming btnCancel. With force=0 that button is
			// shown; with force=1 it is hidden.
			Assert.Contains("display:block", Regex.Match(Site.Get("CardioLogLite/Configuration/Step1.aspx?done=true&force=0"), "<input[^>]*btnCancel[^>]*>").Value);
			Assert.Contains("display:none", Regex.Match(Site.Get("CardioLogLite/Configuration/Step1.aspx?done=true&force=1"), "<input[^>]*btnCancel[^>]*>").Value);

			// Set to 1 first so that the last assert proves opening Step5 with done=true clears
			// it.
			GlobalSettings.Set("Wizard", "LaunchWizard", "1");
			string done = Site.Get("CardioLogLite/Configuration/Step5.aspx?done=true");
			Assert.Contains("src=\"http://127.0.0.1:8080/CardioLogLite/Data/EventsViewer.aspx\"", done);
			Assert.Contains("Congratulations! You have completed the configuration", done);
			Assert.Equal("0", GlobalSettings.Get("Wizard", "LaunchWizard"));
		}

		[Fact]
		public void Step2AddsTrackingCodeOnceToEachCoreJs()
		{
			ResetCoreJs();
			string original = File.ReadAllText(Path.Combine(Layouts, "1033", "CORE.JS"));
			// Step2 fills in the server name with the machine name.
			string page = Site.Get("CardioLogLite/Configuration/Step2.aspx");
			// the server is this machine, SharePoint being installed on it (its registry)
			Assert.Contains("value=\"" + Environment.MachineName + "\"", Regex.Match(page, "<input[^>]*TxtSharePointServerName[^>]*>").Value);
			NameValueCollection form = Fields("TxtSharePointServerName", Environment.MachineName, "TxtDomainName", "127.0.0.1", "TxtPort", "8080",
				"radioAddTrackingCode", "1", "btnNext", "Next");

			// a host name the agent cannot have stops there: no file changes, the error stays
			NameValueCollection badHost = new NameValueCollection(form);
			badHost["TxtDomainName"] = "portal server";
			string refused = PostBack("CardioLogLite/Configuration/Step2.aspx", page, badHost);
			Assert.Contains("The server name is not a valid host name or IP address.", refused);
			Assert.DoesNotContain("The tracking code was added succesfully", refused);
			// A refused post must leave the 1033 file byte for byte as it was.
			Assert.Equal(original, File.ReadAllText(Path.Combine(Layouts, "1033", "CORE.JS")));

			// The same first page can be posted again because PostBack takes its hidden fields
			// from that page every time.
			string added = PostBack("CardioLogLite/Configuration/Step2.aspx", page, form);
			Assert.Contains("The tracking code was added succesfully", added);
			foreach (string lcid in new string[] { "1033", "1036" })
			{
				string dir = Path.Combine(Layouts, lcid);
				// The answer lists each changed file with mixed separators, a backslash tree path
				// followed by "/" and the language id.
				Assert.Contains(@"\12\TEMPLATE\LAYOUTS/" + lcid + @"\CORE.JS", added);
				string coreJs = File.ReadAllText(Path.Combine(dir, "CORE.JS"));
				// The tracking code is appended after the unchanged original content, starting
				// with its marker comment.
				Assert.StartsWith(original + "//Dordalio tracking code start", coreJs);
				Assert.Contains("script.src = \"http://127.0.0.1:8080/ValvaRo/AgentEmbed.aspx?env=MOSS2007&r=\"+Math.random()*100000;", coreJs);
				// The backup name starts with CORE.JS.2, and there must be exactly one, holding
				// the original text.
				string[] backups = Directory.GetFiles(dir, "CORE.JS.2*");
				Assert.Single(backups);
				Assert.Equal(original, File.ReadAllText(backups[0]));
			}

			// once only: the wizard and the agent's set-up page leave tracked files alone
			Assert.Contains("already contain a CardioLog tracking code", PostBack("CardioLogLite/Configuration/Step2.aspx", page, form));
			string agentPage = Site.Get("CardioLogLite/Management/Agents/MOSS2007Agent.aspx");
			Assert.Contains("already contain a CardioLog tracking code", PostBack("CardioLogLite/Management/Agents/MOSS2007Agent.aspx", agentPage,
				Fields("TxtDomainName", "127.0.0.1", "TxtSharePointServerName", Environment.MachineName, "btnAddTrackingCode", "x")));
			// After both repeated posts the 1036 file still holds one marker, so neither page
			// appended a second copy.
			Assert.Equal(1, Regex.Matches(File.ReadAllText(Path.Combine(Layouts, "1036", "CORE.JS")), "//Dordalio tracking code start").Count);
		}

		[Fact]
		public void Step2MarksAgentConfiguredOnceEventsArrive()
		{
			// the CPU Usage Service writes an event on its first run after each start of the scheduling service (Step4, Step5)
			string scheduler = Util.GetSchedulingServiceName();
			Assert.True(CardioLog.API.SystemSettings.WinService.StopService(scheduler));
			string manual;
			try
			{
				Sql("DELETE FROM tab_temp_event_log");
				Sql("DELETE FROM tab_event_log");
				GlobalSettings.Set("Wizard", "AgentConfigured", "0");
				string page = Site.Get("CardioLogLite/Configuration/Step2.aspx");
				manual = PostBack("CardioLogLite/Configuration/Step2.aspx", page, Fields("TxtSharePointServerName", Environment.MachineName,
					"TxtDomainName", "127.0.0.1", "radioAddTrackingCode", "0", "btnNext", "Next"));
				Assert.Contains("Testing the Tracking Agent", manual);
				// __EVENTTARGET A1 fires that page's check for collected events. With both event
				// tables emptied, it warns.
				Assert.Contains("Warning: no events collected!", PostBack("CardioLogLite/Configuration/Step2.aspx", manual, Fields("__EVENTTARGET", "A1")));
			}
			finally
			{
				Assert.True(CardioLog.API.SystemSettings.WinService.StartService(scheduler));
			}
			// A warning leaves AgentConfigured at 0.
			Assert.Equal("0", GlobalSettings.Get("Wizard", "AgentConfigured"));

			// a page view sent as the agent (AgentEmbed.aspx) sends it, through its tunnel to the event collector
			string agent = Site.Get("ValvaRo/AgentEmbed.aspx");
			// The tunnel and collector paths are read from the agent script. One page view (et=0)
			// is then sent through the tunnel as a GET, with the event in a CDATA block and every
			// part URL-escaped.
			string tunnel = Regex.Match(agent, "element.TunnelPath = \"([^\"]*)\"").Groups[1].Value;
			string collector = Regex.Match(agent, "element.EventCollectorPath = \"([^\"]*)\"").Groups[1].Value;
			Assert.Contains("statusText:\"OK\"", new WebClient().DownloadString(tunnel + "?format=JS&u=" + Uri.EscapeDataString(collector) +
				"&events=" + Uri.EscapeDataString("<event><![CDATA[et=0&u=" + Uri.EscapeDataString("http://portal.example.com/default.aspx") + "&]]></event>")));
			// The same manual page is posted again. The event just sent is now found, and the step
			// marks the agent configured.
			Assert.Contains("Usage events collected successfully!", PostBack("CardioLogLite/Configuration/Step2.aspx", manual, Fields("__EVENTTARGET", "A1")));
			Assert.Equal("1", GlobalSettings.Get("Wizard", "AgentConfigured"));
		}

		[Fact]
		public void Step3ReadsPublicUrlsAndWritesAdaptorWebConfig()
		{
			// Kept so the finally block can restore the web.config that the save rewrites.
			string saved = File.ReadAllText(AdaptorConfig);
			try
			{
				GlobalSettings.Set("Wizard", "TreeConfigured", "0");
				string page = Site.Get("CardioLogLite/Configuration/Step3.aspx");
				Assert.Contains("value=\"SharePoint_Config\"", Regex.Match(page, "<input[^>]*TxtSharePointConfigDBName[^>]*>").Value);
				NameValueCollection form = Fields("txtAdaptorSharePointServerName", Environment.MachineName, "TxtSharePointConfigDBServer", "127.0.0.1,1433",
					"TxtSharePointConfigDBName", "SharePoint_Config", "RadioSharePointConfigDBServerAuthentication", "sql",
					"TxtSharePointConfigDBSqlAccount", "cardiolog", "TxtSharePointConfigDBSqlPassword", "cardiolog");
				form["btnNext"] = "Next";
				// Posting with btnNext reads the public URLs from the config database named in the
				// form.
				string urls = PostBack("CardioLogLite/Configuration/Step3.aspx", page, form);
				// the public URL of the stand-in farm's web application, from its config database
				Assert.Contains("<option selected=\"selected\" value=\"http://portal.example.com\">http://portal.example.com</option>", urls);

				// the form now holds the list only; the rest is in the page's view state
				string confirm = PostBack("CardioLogLite/Configuration/Step3.aspx", urls, Fields("listboxSharePointPublicUrls", "http://portal.example.com", "btnSaveNext", "Save"));
				// Saving asks for confirmation first. Posting btnConfirmSave on the confirmation
				// page performs the save.
				Assert.Contains("ConfirmSave()", confirm);   // the selection differs from the saved one (no trailing *)
				string done = PostBack("CardioLogLite/Configuration/Step3.aspx", confirm, Fields("listboxSharePointPublicUrls", "http://portal.example.com", "btnConfirmSave", "Save"));
				Assert.Contains("The portal structure settings were saved successfully!", done);
				Assert.Contains("gotoNextStep();", done);
				Assert.Equal("1", GlobalSettings.Get("Wizard", "TreeConfigured"));

				XmlDocument config = new XmlDocument();
				config.Load(AdaptorConfig);
				// The selected URL is stored with a trailing *.
				Assert.Equal("http://portal.example.com*", config.SelectSingleNode("//appSettings/add[@key='includedWebApps']/@value").Value);
				Assert.Equal(@"\\" + Environment.MachineName + @"\.." + Site.Repository.Replace('/', '\\') + @"\.run\SharePoint\12\TEMPLATE\",
					config.SelectSingleNode("//appSettings/add[@key='SharePointTemplatePath']/@value").Value);
				// configDB stores the typed SQL login, with its keys in this order.
				Assert.Equal("Password=cardiolog;Persist Security Info=True;User ID=cardiolog;Initial Catalog=SharePoint_Config;Data Source=127.0.0.1,1433",
					config.SelectSingleNode("//connectionStrings/add[@name='configDB']/@connectionString").Value);
				// contentDB keeps the same credentials, but leaves the catalog and data source as
				// the placeholders {0} and {1}.
				Assert.Equal("Password=cardiolog;Persist Security Info=True;User ID=cardiolog;Initial Catalog={0};Data Source={1}",
					config.SelectSingleNode("//connectionStrings/add[@name='contentDB']/@connectionString").Value);
				Assert.NotEqual(string.Empty, Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT testDate FROM tab_management WHERE componentType = 3"));
			}
			finally
			{
				File.WriteAllText(AdaptorConfig, saved);
			}
		}

		/// <summary>
		/// Runs the steps with the adaptor's web.config naming this config database connection, and puts the file back.
		/// </summary>
		static void WithConfigDB(string connectionString, Action steps)
		{
			string saved = File.ReadAllText(AdaptorConfig);
			try
			{
				// Only the value of the configDB connectionString attribute is replaced, and it
				// must follow name="configDB". The connection string must not start with a digit
				// or contain $, because the replacement text would read them as group references.
				File.WriteAllText(AdaptorConfig, Regex.Replace(saved, "(name=\"configDB\" connectionString=\")[^\"]*", "$1" + connectionString));
				steps();
			}
			finally
			{
				File.WriteAllText(AdaptorConfig, saved);
			}
		}

		[Fact]
		public void AdaptorPagesKeepTheSavedPasswordOutOfThePage()
		{
			// a saved SQL login (its string ends with a semicolon, as one typed by hand may)
			WithConfigDB("Data Source=127.0.0.1,1433;Initial Catalog=SharePoint_Config;User ID=cardiolog;Password=Sh4rePoint;", () =>
			{
				string adaptorPage = Site.Get("CardioLogLite/Management/Adaptors/SP2007Adaptor.aspx");
				// The set-up page shows the database name taken from the web.config just written.
				Assert.Contains("value=\"SharePoint_Config\"", Regex.Match(adaptorPage, "<input[^>]*TxtSharePointConfigDBName[^>]*>").Value);
				string page = Site.Get("CardioLogLite/Configuration/Step3.aspx");
				foreach (string shown in new string[] { adaptorPage, page })
				{
					Assert.DoesNotContain("Sh4rePoint", shown);
					// The view state is base64-decoded and searched as UTF-8 text, so the password
					// must not appear in it in plain form either.
					Assert.DoesNotContain("Sh4rePoint", Encoding.UTF8.GetString(Convert.FromBase64String(WebUtility.HtmlDecode(Regex.Match(shown, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value))));
				}

				// the password field left empty keeps the saved password
				GlobalSettings.Set("Wizard", "TreeConfigured", "0");
				string urls = PostBack("CardioLogLite/Configuration/Step3.aspx", page, Fields("txtAdaptorSharePointServerName", Environment.MachineName,
					"TxtSharePointConfigDBServer", "127.0.0.1,1433", "TxtSharePointConfigDBName", "SharePoint_Config", "RadioSharePointConfigDBServerAuthentication", "sql",
					"TxtSharePointConfigDBSqlAccount", "cardiolog", "TxtSharePointConfigDBSqlPassword", "", "btnNext", "Next"));
				string confirm = PostBack("CardioLogLite/Configuration/Step3.aspx", urls, Fields("listboxSharePointPublicUrls", "http://portal.example.com", "btnSaveNext", "Save"));
				Assert.Contains("The portal structure settings were saved successfully!", PostBack("CardioLogLite/Configuration/Step3.aspx", confirm,
					Fields("listboxSharePointPublicUrls", "http://portal.example.com", "btnConfirmSave", "Save")));
				XmlDocument config = new XmlDocument();
				config.Load(AdaptorConfig);
				// The empty password field kept Sh4rePoint. The stored string is rebuilt in the
				// page's key order, and the typed trailing semicolon is gone.
				Assert.Equal("Password=Sh4rePoint;Persist Security Info=True;User ID=cardiolog;Initial Catalog=SharePoint_Config;Data Source=127.0.0.1,1433",
					config.SelectSingleNode("//connectionStrings/add[@name='configDB']/@connectionString").Value);
			});
		}

		[Fact]
		public void Step3TriedAgainTestsTheSettingsTyped()
		{
			// saved: Windows authentication; the user tries again (Step3.aspx?reload=true) with an SQL login
			WithConfigDB("Data Source=127.0.0.1,1433;Initial Catalog=SharePoint_Config;Integrated Security=SSPI", () =>
			{
				string page = Site.Get("CardioLogLite/Configuration/Step3.aspx?reload=true");
				// The URL list is read with the SQL login typed here, not the Windows
				// authentication saved in web.config.
				string urls = PostBack("CardioLogLite/Configuration/Step3.aspx?reload=true", page, Fields("txtAdaptorSharePointServerName", Environment.MachineName,
					"TxtSharePointConfigDBServer", "127.0.0.1,1433", "TxtSharePointConfigDBName", "SharePoint_Config", "RadioSharePointConfigDBServerAuthentication", "sql",
					"TxtSharePointConfigDBSqlAccount", "cardiolog", "TxtSharePointConfigDBSqlPassword", "cardiolog", "btnNext", "Next"));
				Assert.Contains("<option selected=\"selected\" value=\"http://portal.example.com\">http://portal.example.com</option>", urls);
			});
		}

		[Fact]
		public void AdaptorSelfTestAnswersItsChecks()
		{
			XmlDocument test = new XmlDocument();
			test.LoadXml(Site.Get("CardioLogAPI/Monitor/Test/TestSP2007Adaptor.aspx?mode=test&adaptorurl=" + Uri.EscapeDataString("http://127.0.0.1:8080/SP2007Tree/default.aspx") +
				"&adaptordir=" + Uri.EscapeDataString(Path.Combine(Site.Repository, "SP2007Tree", "web")) + "&dbserver=127.0.0.1%2C1433&dbname=SharePoint_Config&dbserverauth=sql"));
			// nginx serves SP2007Tree anonymously and its web.config does not impersonate: both are fatal, so the adaptor is not called
			Assert.Equal(2, test.SelectNodes("/test/errors/error").Count);
			Assert.Contains("should be 'Integrated Windows authentication'", test.SelectSingleNode("/test/errors/error[1]").InnerText);
			Assert.Contains("Identity impersonation for the SP2007Tree web application should be set to 'true'", test.SelectSingleNode("/test/errors/error[2]").InnerText);
			Assert.Null(test.SelectSingleNode("/test/successes"));

			// without those checks (a mode other than test) the page calls the adaptor the settings name, whatever adaptorurl names
			string seeded = (string)Rows("SELECT url FROM tab_management WHERE componentType = 3")[0]["url"];
			using (Listener adaptor = new Listener("<test/>"))
			using (Listener other = new Listener("<test/>"))
			{
				// The adaptor row now points at the first listener. The request below names the
				// second one as adaptorurl.
				Sql("UPDATE tab_management SET url = @url WHERE componentType = 3", "@url", adaptor.Url + "default.aspx");
				try
				{
					test.LoadXml(Site.Get("CardioLogAPI/Monitor/Test/TestSP2007Adaptor.aspx?mode=check&adaptorurl=" + Uri.EscapeDataString(other.Url + "default.aspx") +
						"&adaptordir=" + Uri.EscapeDataString(Path.Combine(Site.Repository, "SP2007Tree", "web")) + "&dbname=SharePoint_Config"));
					Assert.Equal("The SP2007 adaptor runs successfully.", test.SelectSingleNode("/test/successes/success").InnerText);
					// The page called the adaptor named in tab_management. It never called the URL
					// given in the query.
					Assert.Empty(other.Queries);
					// dbserver is empty because the check request gave none. dbname is passed
					// through.
					Assert.StartsWith("?mode=test&dbserver=&dbname=SharePoint_Config&", adaptor.Queries[0]);
				}
				finally
				{
					Sql("UPDATE tab_management SET url = @url WHERE componentType = 3", "@url", seeded);
				}
			}

			// the adaptor's set-up page tests through it and shows its errors
			string page = Site.Get("CardioLogLite/Management/Adaptors/SP2007Adaptor.aspx");
			// btnTest runs the same self-test from the set-up page, and its errors appear as div
			// elements.
			string tested = PostBack("CardioLogLite/Management/Adaptors/SP2007Adaptor.aspx", page, Fields("txtSharePointServerName", Environment.MachineName,
				"TxtSharePointConfigDBServer", "127.0.0.1,1433", "TxtSharePointConfigDBName", "SharePoint_Config", "RadioSharePointConfigDBServerAuthentication", "sql",
				"TxtSharePointConfigDBSqlAccount", "cardiolog", "TxtSharePointConfigDBSqlPassword", "cardiolog", "btnTest", "Test"));
			Assert.Contains("should be 'Integrated Windows authentication'.</div>", tested);
			Assert.Contains("<div>Identity impersonation for the SP2007Tree web application should be set to 'true'.</div>", tested);
		}

		[Fact]
		public void Step4RunsOMAgentThroughTheServiceAndReportsItsLog()
		{
			string answer = Site.Get("CardioLogLite/Configuration/Step4.aspx");
			// OMAgent stops at its licence check and logs it; the wizard reports the log's last error
			Assert.Contains("parent.showerror(4, \"<table><tr><td>Failed to run the Portal Tree Updates Service. <br>Server Response: Exception: Missing or invalid product license.", answer);
			Assert.DoesNotContain("parent.next(4)", answer);
			HandlersInstances schedule = new HandlersInstances(Handlers.GetHandlerIDByName("OMAgent"));
			// Schedule type 2 with 3600000 ms means every hour. For Maintenance in the Step5 test,
			// 1800000 ms means every 30 minutes.
			Assert.Equal(2, schedule.ScheduleType);
			Assert.Equal(3600000L, schedule.Miliseconds);
			Assert.True(CardioLog.API.SystemSettings.WinService.IsRunning(Util.GetSchedulingServiceName()));
			// Step4 must leave the scheduling service running and no status_step4.js file behind.
			Assert.False(File.Exists(Path.Combine(Site.Repository, "CardioLog", "web", "Configuration", "status_step4.js")));
		}

		[Fact]
		public void Step5CountsOnlyEventsProcessedByThisRun()
		{
			// an earlier run, and events it processed: not this run's
			GlobalSettings.Set("Maintenance", "LastRun", DateTime.Now.AddHours(-1).ToString("s"));
			// A fixed id that the finally block deletes again.
			Sql("INSERT INTO tab_event_log (id, eventtype, url, timestamp) VALUES (900000100, 0, 'http://portal.example.com/default.aspx', getdate())");
			try
			{
				string answer = Site.Get("CardioLogLite/Configuration/Step5.aspx");
				// Maintenance stops at its licence check; the wizard waits for this run and reports the log's error
				Assert.Contains("parent.showerror(5, \"<table><tr><td>Missing or invalid product license.", answer);
				Assert.DoesNotContain("parent.next(5)", answer);
				HandlersInstances schedule = new HandlersInstances(Handlers.GetHandlerIDByName("Maintenance"));
				Assert.Equal(2, schedule.ScheduleType);
				Assert.Equal(1800000L, schedule.Miliseconds);
			}
			finally
			{
				Sql("DELETE FROM tab_event_log WHERE id = 900000100");
			}
		}
		[Fact]
		public void Steps4And5ReadALogEntryWithoutSeparatorOrTime()
		{
			string log = Path.Combine(GlobalSettings.Get("Maintenance", "LogFilesPath"), "WizardTests.log");
			// One line only, with no separator line and no Time line.
			File.WriteAllText(log, "Message : Started" + Environment.NewLine);
			try
			{
				// checkServiceLog is private, so it is called through reflection on new page
				// objects. The test passes when neither call throws.
				foreach (object page in new object[] { new configuration_step4(), new Configuration_Step5() })
					page.GetType().GetMethod("checkServiceLog", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { "WizardTests.log" });
			}
			finally
			{
				File.Delete(log);
			}
		}

		[Fact]
		public void Steps4And5EndTheirWaitForARunInTime()
		{
			// the service's runs write another log and set no LastRun; the step's log ends with an entry that is no error
			string scheduler = Util.GetSchedulingServiceName();
			try
			{
				// Each entry is a step number and its handler name.
				foreach (string[] step in new string[][] { new string[] { "4", "OMAgent" }, new string[] { "5", "Maintenance" } })
				{
					// tab_handlers now names WizardTests.log for the handler. <handler>.log gets a
					// separator, a Time line for now and a "Finished" message, which is not an
					// error.
					Sql("UPDATE tab_handlers SET logFile = 'WizardTests.log' WHERE handlerName = @name", "@name", step[1]);
					File.WriteAllText(Path.Combine(GlobalSettings.Get("Maintenance", "LogFilesPath"), step[1] + ".log"), "_____________________________________" + Environment.NewLine +
						"Time    : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + "Message : Finished" + Environment.NewLine);
					string answer = Site.Get("CardioLogLite/Configuration/Step" + step[0] + ".aspx");
					// The step must give up and report the timeout rather than wait on without
					// end.
					Assert.Contains("parent.showerror(" + step[0] + ", ", answer);
					Assert.Contains("The service did not finish a run in time.", answer);
				}
			}
			finally
			{
				// Puts back each handler's own log name, removes the test log, then stops and
				// starts the scheduler so it runs with the restored settings.
				foreach (string handler in new string[] { "OMAgent", "Maintenance" })
					Sql("UPDATE tab_handlers SET logFile = @log WHERE handlerName = @name", "@log", handler + ".log", "@name", handler);
				File.Delete(Path.Combine(GlobalSettings.Get("Maintenance", "LogFilesPath"), "WizardTests.log"));
				Assert.True(CardioLog.API.SystemSettings.WinService.StopService(scheduler));
				Assert.True(CardioLog.API.SystemSettings.WinService.StartService(scheduler));
			}
		}

		[Fact]
		public void Steps4And5ReportAServiceThatDoesNotStop()
		{
			string scheduler = Util.GetSchedulingServiceName();
			// The scheduler's process id, read from the pid file of the run tree.
			string pid = File.ReadAllText(Path.Combine(Site.Repository, ".run", "scheduler.pid")).Trim();
			// the service hangs: a stop request reaches it only once the test lets it go on
			Process.Start("kill", "-STOP " + pid).WaitForExit();
			try
			{
				foreach (object page in new object[] { new configuration_step4(), new Configuration_Step5() })
				{
					// restartService is private and called through reflection, so its exception
					// arrives wrapped in a TargetInvocationException. The message is read from the
					// inner exception.
					TargetInvocationException failed = Assert.Throws<TargetInvocationException>(() =>
						page.GetType().GetMethod("restartService", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { scheduler }));
					Assert.Contains("The service did not stop.", failed.InnerException.Message);
				}
			}
			finally
			{
				Process.Start("kill", "-CONT " + pid).WaitForExit();
				// After resuming, the test polls up to 30 s in 250 ms steps (at most 120 checks)
				// for the pending stop to finish, then starts the service again.
				for (int waited = 0; waited < 30000 && CardioLog.API.SystemSettings.WinService.IsRunning(scheduler); waited += 250)
					Thread.Sleep(250);
				Assert.True(CardioLog.API.SystemSettings.WinService.StartService(scheduler));
			}
		}
	}
}
