/*
 * Drives the management console's dialogs over HTTP the way a browser would. Form fetches a page,
 * then replays its postbacks with the hidden ASP.NET state, the session cookie and control names
 * resolved from the rendered markup, so multi-step dialogs keep their server-side lists between
 * posts. Each test then checks what the dialog wrote in HandlersParams, GlobalSettings, database
 * tables reached through Database's Sql and Rows, or service config files. KeepingFile restores a
 * file's text afterwards, and finally blocks restore or delete the parameters and rows a test
 * adds. Tests read the requests a Listener got from its Queries list, and port 9 on the loopback
 * address is used where a connection is expected to fail.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CardioLog.API;
using Xunit;
using static Tests.Database;

namespace Tests
{
	/// <summary>
	/// The management console's dialogs (service schedule and parameters, URL mappings, reporting data), the cache
	/// pages of every web part, DalteRel's SQL session services and the error and frame pages, over HTTP.
	/// </summary>
	public class ManagementTests
	{
		#region Helpers

		/// <summary>
		/// A collector address the seed already lists. The offsite dialog refuses it as a
		/// duplicate, and the URL mapping theory uses it as a collector id.
		/// </summary>
		const string Offsite = "http://127.0.0.1:8091/offsite.aspx";

		/// <summary>
		/// A page and its postbacks: each post sends the page's hidden state with the fields (short control ids, matched
		/// to the names the page renders; "x.x" posts an image button's click) and keeps the answer for the next post,
		/// and the session's cookie, as a browser does.
		/// </summary>
		sealed class Form
		{
			/// <summary>
			/// The page's path below Site.Root, requested on every post.
			/// </summary>
			readonly string m_Path;
			/// <summary>
			/// Starts empty; afterwards it holds only the first name=value part of the last
			/// Set-Cookie header, which is sent back on each request.
			/// </summary>
			string m_Cookie = string.Empty;
			/// <summary>
			/// The latest answer. Post reads its hidden fields and resolves control names against
			/// it, so each post builds on the previous one.
			/// </summary>
			public string Page;

			public Form(string path)
			{
				m_Path = path;
				// Fetching at construction gives the first page and the session cookie.
				Page = Send(null);
			}

			public string Post(string eventTarget, params string[] fields)
			{
				NameValueCollection values = new NameValueCollection();
				// Name and value are matched separately inside each hidden input, so attribute
				// order does not matter. Values are HTML-decoded because UploadValues encodes them
				// again.
				foreach (Match hidden in Regex.Matches(Page, "<input [^>]*type=\"hidden\"[^>]*>"))
					values[Regex.Match(hidden.Value, "name=\"([^\"]*)\"").Groups[1].Value] = WebUtility.HtmlDecode(Regex.Match(hidden.Value, "value=\"([^\"]*)\"").Groups[1].Value);
				// An empty target posts a plain form, where a button is clicked by sending its
				// name and text as a field. Otherwise the target is resolved to its rendered name,
				// as in Post("btnSave").
				values["__EVENTTARGET"] = eventTarget == string.Empty ? string.Empty : Name(eventTarget);
				for (int i = 0; i < fields.Length; i += 2)
				{
					// A dot marks an image button: "btnAdd.x" resolves btnAdd and posts both
					// btnAdd.x and btnAdd.y with the same value, which ASP.NET reads as a click.
					// Only the part before the first dot is used as the id.
					string[] parts = fields[i].Split('.');
					string name = Name(parts[0]) + (parts.Length > 1 ? ".x" : string.Empty);
					values[name] = fields[i + 1];
					if (parts.Length > 1)
						values[Name(parts[0]) + ".y"] = fields[i + 1];
				}
				// The answer becomes the page the next post is built from.
				return Page = Send(values);
			}

			string Send(NameValueCollection values)
			{
				using (WebClient client = new WebClient())
				{
					client.Headers[HttpRequestHeader.Cookie] = m_Cookie;
					// No values means a GET; otherwise the request is a form-encoded POST. An
					// error status makes WebClient throw WebException.
					byte[] page = values == null ? client.DownloadData(Site.Root + m_Path) : client.UploadValues(Site.Root + m_Path, values);
					// Without a new Set-Cookie header, the previous cookie is kept.
					m_Cookie = (client.ResponseHeaders[HttpResponseHeader.SetCookie] ?? m_Cookie).Split(';')[0];
					return Encoding.UTF8.GetString(page);
				}
			}

			string Name(string id)
			{
				// Finds a name attribute ending in the id, optionally after a container prefix
				// ending in '$', such as "ctl00$Main$txtSeconds" for "txtSeconds". The id goes
				// into the pattern unescaped, and the first match wins.
				Match match = Regex.Match(Page, "name=\"([^\"]*\\$)?" + id + "\"");
				// When the page renders no such name, the bare id is posted.
				return match.Success ? match.Groups[1].Value + id : id;
			}
		}

		/// <summary>
		/// Runs the action and puts the file back as it was.
		/// </summary>
		static void KeepingFile(string file, Action action)
		{
			// The whole text is read first, so the file is restored in finally even when the
			// action's assertions fail.
			string text = File.ReadAllText(file);
			try
			{
				action();
			}
			finally
			{
				File.WriteAllText(file, text);
			}
		}

		static string AppSetting(string file, string key)
		{
			// Reads the first key="..." value="..." pair, in that order, from the raw file text; a
			// failed match gives an empty string.
			Match match = Regex.Match(File.ReadAllText(file), "key=\"" + key + "\" value=\"([^\"]*)\"");
			return match.Groups[1].Value;
		}

		/// <summary>
		/// A request whose page fails after doing its work (EditUrlMapping deletes, then shows the deleted mapping).
		/// </summary>
		static void GetIgnoringError(string path)
		{
			// Only WebException is swallowed; any other exception still fails the test.
			try
			{
				Site.Get(path);
			}
			catch (WebException)
			{
			}
		}

		#endregion

		[Fact]
		public void EditServiceReturnsScheduleAndWritesDiagnosticsConfig()
		{
			Form form = new Form("CardioLogLite/Management/Services/editService.aspx?serviceId=2");
			Assert.Contains("Service next runtime is at", form.Page);
			// Thirty seconds is refused with the minimum-interval message.
			Assert.Contains("larger than 60 seconds", form.Post(string.Empty, "rbScheduleList", "Interval", "txtSeconds", "30", "btnSave", "Save"));
			// A fresh page, so the accepted save does not build on the refused postback.
			form = new Form("CardioLogLite/Management/Services/editService.aspx?serviceId=2");
			// The saved seconds come back in milliseconds, 3600 as 3600000, with Daily as schedule
			// type 2.
			Assert.Contains("dialogArguments.callback(2,2,3600000,1, 'CPU Usage Service')",
				form.Post(string.Empty, "rbScheduleList", "Daily", "txtSeconds", "3600", "chkEnableLogging", "on", "btnSave", "Save"));

			// a handler with no schedule (ADAgent) opens with an empty one, and the tree's createService stores the dialog's answer
			try
			{
				// Service 7 opens with an empty schedule, and saving it with 7200 seconds gives
				// 7200000 in the callback.
				form = new Form("CardioLogLite/Management/Services/editService.aspx?serviceId=7");
				Assert.Contains("dialogArguments.callback(7,2,7200000,1, 'Active Directory Updates Service')",
					form.Post(string.Empty, "rbScheduleList", "Daily", "txtSeconds", "7200", "chkEnableLogging", "on", "btnSave", "Save"));
				// createService with the dialog's values adds the instance, whose Miliseconds
				// reads back as 7200000.
				Assert.Contains("<ID>7</ID>", Site.Get("CardioLogLite/Tree/TreeData.aspx?action=createService&serviceId=7&scheduleType=2&miliseconds=7200000"));
				Assert.Equal(7200000, new HandlersInstances(7).Miliseconds);
			}
			finally
			{
				// The instance and its verbose parameter are removed, so service 7 has no schedule
				// for the other tests.
				HandlersInstances.Delete(7);
				HandlersParams.Delete(7, "verbose");
			}

			// Service 1010's schedule is written to this config file, so KeepingFile restores it.
			string config = Path.Combine(Site.Repository, "CardioLog.System.Monitoring.Services/bin/CardioLog.System.Monitoring.Services.exe.config");
			KeepingFile(config, delegate
			{
				form = new Form("CardioLogLite/Management/Services/editService.aspx?serviceId=1010");
				// The page shows the config's current value, 30600, before the save.
				Assert.Contains("value=\"30600\"", form.Page);
				Assert.Contains("Service parameters updated successfully", form.Post(string.Empty, "rbScheduleList", "Hourly", "txtSeconds", "120", "btnSave", "Save"));
				// Hourly is stored as schedule type 1, and 120 seconds as 120000 milliseconds.
				Assert.Equal("1", AppSetting(config, "scheduleType"));
				Assert.Equal("120000", AppSetting(config, "miliseconds"));
			});
		}

		[Fact]
		public void SchedulerStoresSmtpSettingsOnlyWhenTheServerAnswers()
		{
			string config = Path.Combine(Site.Repository, "CardioLog.Services/bin/CardioLog.Services.exe.config");
			// Read before any change so the stored recipients can be written back at the end.
			string recipients = HandlersParams.Get(4, "SMTPRecipients");
			KeepingFile(config, delegate
			{
				// Without a serviceId the page answers with a callback naming the missing id.
				Assert.Contains("callback('Missing Service Id')", Site.Get("CardioLogLite/Management/Services/serviceParams.aspx"));
				Form form = new Form("CardioLogLite/Management/Services/serviceParams.aspx?serviceId=4");
				Assert.Contains("value=\"127.0.0.1:2525\"", form.Page);
				// An invalid address is refused when added.
				Assert.Contains("Recipient email address is not valid", form.Post(string.Empty, "txtEmail", "not a mail", "btnAdd.x", "1"));
				form.Post(string.Empty, "txtEmail", "ops@mail.org", "btnAdd.x", "1");
				// Saving posts btnSave as the event target together with the server and user;
				// callback(0) reports success.
				Assert.Contains("callback(0)", form.Post("btnSave", "txtSMTPServer", "127.0.0.1:2525", "txtSMTPUser", "mailer"));
				// The added address is appended to the stored recipients after a semicolon, in
				// HandlersParams and in the config file alike.
				Assert.Equal(recipients + ";ops@mail.org", HandlersParams.Get(4, "SMTPRecipients"));
				Assert.Equal("mailer", HandlersParams.Get(4, "SMTPUser"));
				Assert.Equal(recipients + ";ops@mail.org", AppSetting(config, "SMTPRecipients"));

				form = new Form("CardioLogLite/Management/Services/serviceParams.aspx?serviceId=4");
				Assert.Contains("Could not connect to smtp mail server", form.Post("btnSave", "txtSMTPServer", "127.0.0.1:9"));
				Assert.Equal("127.0.0.1:2525", HandlersParams.Get(4, "SMTPMailServer"));
			});
			// The parameters are written back after KeepingFile has restored the config file.
			new HandlersParams(4, "SMTPRecipients") { Val = recipients }.Update();
			new HandlersParams(4, "SMTPUser") { Val = string.Empty }.Update();
		}

		[Fact]
		public void OffsiteAndCategoryControlsStoreTheirParameterLists()
		{
			// the seed's sources are listed (offsite bulk size 100; Categories.asmx and the category source stand-in, timeout
			// 4 h); the seeded values are put back for the other tests
			HandlersParams[] seeded = { new HandlersParams(3, "offsiteUrl"), new HandlersParams(3, "bulkSize"),
				new HandlersParams(5, "webServiceUrl"), new HandlersParams(5, "webMethodName"), new HandlersParams(5, "webRequestTimeout") };
			// Each HandlersParams in seeded was built before any change, so calling Update on it
			// in finally writes the seeded values back.
			try
			{
				Form form = new Form("CardioLogLite/Management/Services/serviceParams.aspx?serviceId=3");
				// A non-numeric bulk size is refused before the URL is added.
				Assert.Contains("Bulk size must be a number", form.Post(string.Empty, "txtOffsiteUrl", Offsite, "txtBulkSize", "many", "btnAdd.x", "1"));
				// Adding Offsite again is refused as a duplicate.
				Assert.Contains("Selected offsite url already exists", form.Post(string.Empty, "txtOffsiteUrl", Offsite, "txtBulkSize", "50", "btnAdd.x", "1"));
				form.Post(string.Empty, "txtOffsiteUrl", "http://127.0.0.1:9/offsite.aspx", "txtBulkSize", "10", "btnAdd.x", "1");
				// Saving with no fields sends the list built up over the earlier posts.
				Assert.Contains("callback(0)", form.Post("btnSave"));
				// Lists are stored joined by '*', with URLs and bulk sizes in the same order, so
				// the new source's bulk size 10 follows the seeded 100.
				Assert.Equal(Offsite + "*http://127.0.0.1:9/offsite.aspx", HandlersParams.Get(3, "offsiteUrl"));
				Assert.Equal("100*10", HandlersParams.Get(3, "bulkSize"));
				// The reloaded page lists the new source as its URL and bulk size joined by '*'.
				Assert.Contains("http://127.0.0.1:9/offsite.aspx*10", Site.Get("CardioLogLite/Management/Services/serviceParams.aspx?serviceId=3"));

				form = new Form("CardioLogLite/Management/Services/serviceParams.aspx?serviceId=5");
				// The seeded timeout of 4 hours shows as 14400000 milliseconds.
				Assert.Contains("value=\"14400000\"", form.Page);
				form.Post(string.Empty, "txtWebServiceUrl", "http://127.0.0.1:9/categories", "txtWebMethod", string.Empty, "btnAddUrl.x", "1");
				// An empty timeout is refused, and the next save still includes the URL added
				// before it.
				Assert.Contains("Request timeout must be a number", form.Post("btnSave", "txtTimeout", string.Empty));
				Assert.Contains("callback(0)", form.Post("btnSave", "txtTimeout", "30000"));
				Assert.Equal("http://127.0.0.1:8080/CardioLogAPI/Categories.asmx*http://127.0.0.1:8092/categories.aspx*http://127.0.0.1:9/categories", HandlersParams.Get(5, "webServiceUrl"));
				// Method names are kept in the same order as the URLs, with empty entries for the
				// two URLs added without one.
				Assert.Equal("GetEmployees**", HandlersParams.Get(5, "webMethodName"));
				Assert.Equal("30000", HandlersParams.Get(5, "webRequestTimeout"));
			}
			finally
			{
				foreach (HandlersParams param in seeded)
					param.Update();
			}
		}

		[Fact]
		public void ADAgentControlKeepsPasswordsOutOfThePage()
		{
			// the AD sources' passwords stay in the session: neither an added nor a loaded one is in the page, a test sends
			// it in the body (a listener as ADTree sees the other values alone; ADTree itself refuses a wrong one), and a
			// save stores them; adding a source with a password turns ADTree's impersonation on, so its config is put back
			string first = "corp.example**" + Site.Root + "ADTree/default.aspx*CORP*administrator*";
			// Adding a source with a password changes ADTree's web.config, so its text is
			// restored.
			KeepingFile(Path.Combine(Site.Repository, "ADTree/web/web.config"), delegate
			{
				// The listener is given a status 0 log as its answer, and its Url serves as the
				// second source's ADTree address.
				using (Listener listener = new Listener("<log><status id='0' /></log>"))
				{
					// A source entry is its fields joined by '*': connection string, an empty
					// field, ADTree address, domain and user, with an empty last field because the
					// password is not carried.
					string second = "listener.example**" + listener.Url + "ADTree/default.aspx*CORP*administrator*";
					try
					{
						Form form = new Form("CardioLogLite/Management/Services/serviceParams.aspx?serviceId=7");
						// The first source is added with the wrong password.
						form.Post(string.Empty, "txtADConnStr", "corp.example", "txtWebServiceUrl", Site.Root + "ADTree/default.aspx", "txtDomainName", "CORP",
							"txtUserName", "administrator", "txtPassword", "wrong", "txtPassword2", "wrong", "btnAdd.x", "1");
						form.Post(string.Empty, "txtADConnStr", "listener.example", "txtWebServiceUrl", listener.Url + "ADTree/default.aspx", "txtDomainName", "CORP",
							"txtUserName", "administrator", "txtPassword", "passw0rd", "txtPassword2", "passw0rd", "btnAdd.x", "1");
						// Neither password appears in the page after the sources are added.
						Assert.DoesNotContain("passw0rd", form.Page);
						Assert.Contains("Test finished successfully", form.Post("btnTest", "lstSelected", second));
						// The recorded query carries the source's values but no password.
						Assert.Equal("?mode=test&connstr=listener.example&d=CORP&u=administrator&dn=CORP", listener.Queries[0]);
						Assert.Contains("callback(0)", form.Post("btnSave", "lstSelected", second));
						// Passwords are stored in the order the sources were added, each followed
						// by '*'.
						Assert.Equal("wrong*passw0rd*", HandlersParams.Get(7, "ADUserPassword"));

						form = new Form("CardioLogLite/Management/Services/serviceParams.aspx?serviceId=7");
						Assert.DoesNotContain("passw0rd", form.Page);
						// After a reload, testing the first source uses its stored wrong password,
						// and ADTree answers Invalid Credentials.
						Assert.Contains("Invalid Credentials", form.Post("btnTest", "lstSelected", first));
					}
					finally
					{
						// Removes each parameter the save wrote for service 7.
						foreach (string name in new string[] { "activeDirectoryConnectionString", "ADDomainName", "ADUserName", "ADUserPassword", "usersDN", "ADWebServiceUrl", "userAlias" })
							HandlersParams.Delete(7, name);
					}
				}
			});
		}

		/// <summary>
		/// Runs once with a numeric collector id and once with the Offsite address as the id.
		/// </summary>
		[Theory]
		[InlineData("1001")]
		[InlineData(Offsite)]
		public void UrlMappingIsAddedEditedAndDeleted(string id)
		{
			// The id is escaped because Offsite contains ':' and '/'.
			string query = "?id=" + Uri.EscapeDataString(id);
			string list = "CardioLogLite/Management/UrlMappings/UrlMappings.aspx?selectedItem=" + Uri.EscapeDataString(id);
			Form add = new Form("CardioLogLite/Management/UrlMappings/AddUrlMapping.aspx" + query);
			// The first add shows the IISRESET notice, and chkAllowContinue makes the mapping's
			// third value '1'.
			Assert.Contains("Please perform IISRESET", add.Post("btnSave", "txtPattern", "/sites/hr", "txtAction", "HR", "lstOrder", "0", "chkAllowContinue", "on"));
			add = new Form("CardioLogLite/Management/UrlMappings/AddUrlMapping.aspx" + query);
			// Adding the same pattern again with another action does not replace the first
			// mapping; the list still shows HR.
			Assert.Contains("dialogArguments.callback('", add.Post("btnSave", "txtPattern", "/sites/hr", "txtAction", "Other", "lstOrder", "0"));
			Assert.Contains("new Map('/sites/hr', 'HR', '1', '0', 0);", Site.Get(list));

			// The mapping is selected by its pattern, passed as itemId.
			Form edit = new Form("CardioLogLite/Management/UrlMappings/EditUrlMapping.aspx" + query + "&itemId=" + Uri.EscapeDataString("/sites/hr"));
			Assert.Contains("value=\"HR\"", edit.Page);
			// Saving without the check box sets the third value to '0'.
			Assert.Contains("dialogArguments.callback(0)", edit.Post("btnSave", "txtPattern", "/sites/hr", "txtAction", "Human resources", "lstOrder", "0"));
			Assert.Contains("new Map('/sites/hr', 'Human resources', '0', '0', 0);", Site.Get(list));

			// Deletion goes through mappingsIds. The page fails after deleting, so the error is
			// ignored and the list is checked instead.
			GetIgnoringError("CardioLogLite/Management/UrlMappings/EditUrlMapping.aspx" + query + "&itemId=x&mappingsIds=" + Uri.EscapeDataString("/sites/hr"));
			Assert.DoesNotContain("/sites/hr", Site.Get(list));

			// a pattern and action with a url's query characters reach the collector whole
			string search = "/search.aspx?q=hr&page=2#top";
			// The pattern holds '?', '&' and '#', which escaping keeps from splitting the itemId
			// query.
			add = new Form("CardioLogLite/Management/UrlMappings/AddUrlMapping.aspx" + query);
			Assert.Contains("Please perform IISRESET", add.Post("btnSave", "txtPattern", search, "txtAction", "Search & find", "lstOrder", "0"));
			edit = new Form("CardioLogLite/Management/UrlMappings/EditUrlMapping.aspx" + query + "&itemId=" + Uri.EscapeDataString(search));
			// The action is rendered HTML-encoded in the edit box.
			Assert.Contains("value=\"Search &amp; find\"", edit.Page);
			Assert.Contains("dialogArguments.callback(0)", edit.Post("btnSave", "txtPattern", search, "txtAction", "Search?", "lstOrder", "0"));
			Assert.Contains("new Map('" + search + "', 'Search?', '0', '0', 0);", Site.Get(list));
			GetIgnoringError("CardioLogLite/Management/UrlMappings/EditUrlMapping.aspx" + query + "&itemId=x&mappingsIds=" + Uri.EscapeDataString(search));
			Assert.DoesNotContain("/search.aspx", Site.Get(list));
		}

		[Fact]
		public void UrlMappingPagesCallOnlyTheOffsiteAgentsCollectors()
		{
			using (Listener other = new Listener("<urlgroups count=\"0\"></urlgroups>"))
			{
				// The listener's address is not one of the collectors the seed lists.
				string id = Uri.EscapeDataString(other.Url + "offsite.aspx");
				GetIgnoringError("CardioLogLite/Management/UrlMappings/UrlMappings.aspx?selectedItem=" + id);
				GetIgnoringError("CardioLogLite/Management/UrlMappings/AddUrlMapping.aspx?id=" + id);
				GetIgnoringError("CardioLogLite/Management/UrlMappings/EditUrlMapping.aspx?id=" + id + "&itemId=x&mappingsIds=x");
				// None of the three pages sent a request to the listener.
				Assert.Empty(other.Queries);
			}
		}

		[Fact]
		public void ReportDataSavesCacheSettingsAndDeletesRawDataInRange()
		{
			Form form = new Form("CardioLogLite/Management/ReportData/ReportData.aspx");
			// Enabling caching for 7 days stores "1" and "7".
			Assert.Contains("Cache settings saved", form.Post(string.Empty, "chkEnableCaching", "on", "txtDays", "7", "btnSave", "Save"));
			Assert.Equal("1", GlobalSettings.Get("CardioLog", "AnalysisCenterCacheSupport"));
			Assert.Equal("7", GlobalSettings.Get("CardioLog", "AnalysisCenterCacheLifeTime"));
			// Deleting without a period is refused.
			Assert.Contains("Required - Period", form.Post(string.Empty, "btnDeleteRaw", "Delete raw data"));

			// Clears rows left by an earlier run, matched by marker URL or id range.
			Sql("DELETE FROM tab_temp_event_log WHERE url LIKE 'http://raw.example/%'; DELETE FROM tab_event_log WHERE id >= 912000");
			// One temporary event late on the range's last day, and another at midnight just after
			// the range.
			Sql("INSERT INTO tab_temp_event_log (timestamp, eventtype, url) VALUES ('2020-03-10 23:00:00', 0, 'http://raw.example/in')");
			Sql("INSERT INTO tab_temp_event_log (timestamp, eventtype, url) VALUES ('2020-03-11 00:00:00', 0, 'http://raw.example/after')");
			// One event on the range's first day with no entity, and one inside the range with an
			// entityId.
			Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url) VALUES (912001, '2020-03-01 00:00:00', 0, 'http://raw.example/first')");
			Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url, entityId) VALUES (912002, '2020-03-05 00:00:00', 0, 'http://raw.example/linked', @id)", "@id", Guid.NewGuid());
			// the page starts from the portal tree's root
			Guid root = Guid.NewGuid();
			// The page starts from the portal tree's root, so a root is added only when none
			// exists. It is deleted by id afterwards, which matches nothing when it was not added.
			bool noTree = Rows("SELECT id FROM tab_sharepoint_tree WHERE parentId IS NULL").Count == 0;
			if (noTree)
				Sql("INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, NULL, 'http://raw.example', 'Raw', 0)", "@id", root);
			GlobalSettings.Set("OMAgent", "TreeUpdated", Guid.NewGuid().ToString());
			try
			{
				// The range is written day/month/year, and chkLostEvents is on.
				Assert.Contains("History usage data deleted", form.Post("btnConfirmDelete", "txtDateRange", "01/03/2020-10/03/2020", "chkLostEvents", "on"));
			}
			finally
			{
				Sql("DELETE FROM tab_sharepoint_tree WHERE id = @id", "@id", root);
				GlobalSettings.Set("OMAgent", "TreeUpdated", Guid.NewGuid().ToString());
			}
			// The late row on the last day is deleted and the midnight row after the range is
			// kept, so the range covers its last day whole.
			Assert.Equal("http://raw.example/after", Rows("SELECT url FROM tab_temp_event_log WHERE url LIKE 'http://raw.example/%'")[0]["url"]);
			// The event without an entity is deleted, while the one with an entity is kept.
			Assert.Equal("http://raw.example/linked", Rows("SELECT url FROM tab_event_log WHERE id >= 912000")[0]["url"]);
			Assert.Equal(1, Rows("SELECT url FROM tab_event_log WHERE id >= 912000").Count);
		}

		[Fact]
		public void ReportDataDeletesASitesEventsOnAllItsPages()
		{
			// a root and two sites, each site's url its home page; events on the home pages and on another page
			Guid root = Guid.NewGuid(), team = Guid.NewGuid(), hr = Guid.NewGuid();
			// A root folder and two sites whose URLs are their home pages.
			Sql("INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, NULL, 'http://Root/', 'All', @type)", "@id", root, "@type", EntityType.Folder.Id);
			Sql("INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, @root, 'http://sites.example/team/default.aspx', 'Team', @type)", "@id", team, "@root", root, "@type", EntityType.Site.Id);
			Sql("INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, @root, 'http://sites.example/hr/default.aspx', 'HR', @type)", "@id", hr, "@root", root, "@type", EntityType.Site.Id);
			GlobalSettings.Set("OMAgent", "TreeUpdated", Guid.NewGuid().ToString());
			Sql("DELETE FROM tab_event_log WHERE id >= 913000");
			// Two events on the team site, one of them on a page that is not a tree node, and one
			// on the HR home page.
			string[] pages = { "http://sites.example/team/default.aspx", "http://sites.example/team/about.aspx", "http://sites.example/hr/default.aspx" };
			for (int i = 0; i < pages.Length; i++)
				Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url, splocation) VALUES (@id, '2020-03-05 00:00:00', 0, @url, @url)", "@id", 913000 + i, "@url", pages[i]);
			try
			{
				Form form = new Form("CardioLogLite/Management/ReportData/ReportData.aspx");
				// The deletion is limited to the team site's id.
				Assert.Contains("History usage data deleted", form.Post("btnConfirmDelete", "txtDateRange", "01/03/2020-10/03/2020", "txtID", team.ToString()));
				DataRowCollection kept = Rows("SELECT url FROM tab_event_log WHERE id >= 913000");
				// Both team events are gone, including the one on the page that is not a node, and
				// only HR's event stays.
				Assert.Equal(1, kept.Count);
				Assert.Equal("http://sites.example/hr/default.aspx", kept[0]["url"]);
			}
			finally
			{
				Sql("DELETE FROM tab_sharepoint_tree WHERE id IN (@root, @team, @hr); DELETE FROM tab_event_log WHERE id >= 913000", "@root", root, "@team", team, "@hr", hr);
				GlobalSettings.Set("OMAgent", "TreeUpdated", Guid.NewGuid().ToString());
			}
		}

		[Fact]
		public void CancellingABrowserSessionForgetsItsSqlSessions()
		{
			// The table is emptied first; after one browser session is cancelled through the page
			// and another through Sessions.asmx, no session rows are left.
			Sql("DELETE FROM tab_sql_sessions");
			Site.Get("CardioLogAPI/CancelConnection.aspx?sid=browser-1");
			using (WebClient client = new WebClient())
			{
				client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
				client.UploadString(Site.Root + "CardioLogAPI/Sessions.asmx/Kill", "browserSessionId=browser-2");
			}
			Assert.Equal(0, Rows("SELECT browserSessionId FROM tab_sql_sessions").Count);
		}

		[Fact]
		public void CachePagesEmptyTheirApplicationsCache()
		{
			// Each entry is an application, its virtual directory and a page: five RemoveCache
			// pages and the console's ClearAppCache.
			string[][] pages = {
				new[] { "SPSAgent", "ValvaRo", "RemoveCache.aspx" }, new[] { "DalteRel", "CardioLogAPI", "RemoveCache.aspx" },
				new[] { "ValvaRo", "EventCollector", "RemoveCache.aspx" }, new[] { "ADTree", "ADTree", "RemoveCache.aspx" },
				new[] { "CardioLog", "CardioLogLite", "RemoveCache.aspx" }, new[] { "CardioLog", "CardioLogLite", "Management/ClearAppCache.aspx" } };
			foreach (string[] page in pages)
			{
				// The two keys m12a and m12b are added and read back before each page is called.
				Assert.Equal("m12am12b", Site.CacheProbe(page[0], page[1], "m12a,m12b", "m12a,m12b"));
				if (page[2] == "RemoveCache.aspx")
				{
					// RemoveCache.aspx with a key removes only that entry: m12a is gone and m12b
					// is kept.
					Site.Get(page[1] + "/" + page[2] + "?key=m12a");
					Assert.Equal("-m12b", Site.CacheProbe(page[0], page[1], string.Empty, "m12a,m12b"));
				}
				// Without a key, each page empties both entries.
				Site.Get(page[1] + "/" + page[2]);
				Assert.Equal("--", Site.CacheProbe(page[0], page[1], string.Empty, "m12a,m12b"));
			}
		}

		[Fact]
		public void ErrorAndFramePagesShowTheirContent()
		{
			// Text from the query is HTML-encoded on the error pages.
			Assert.Contains("&lt;b&gt;ReportIsMissing", Site.Get("CardioLogLite/generalError.aspx?error=%3Cb%3EReportIsMissing"));
			Assert.Contains("Error: &lt;i&gt;login failed&lt;/i&gt;", Site.Get("CardioLogLite/CustomError.aspx?err=appPoolCannotAccessSQL&message=%3Ci%3Elogin%20failed%3C/i%3E"));
			Assert.Contains("Reporting Data is Unavailable", Site.Get("CardioLogLite/CustomError.aspx?err=SP2007AdaptorNotConfigured"));
			// test.aspx renders serverTime in milliseconds since the Unix epoch, which must be
			// within a minute of the test's own clock.
			double serverTime = double.Parse(Regex.Match(Site.Get("CardioLogLite/test.aspx"), "var serverTime = ([0-9]+);").Groups[1].Value);
			Assert.InRange(serverTime, (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds - 60000, (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + 60000);
			// the console's address without its slash: the folder's default.aspx, then (through index.aspx) the licence page
			using (WebResponse response = WebRequest.Create(Site.Root + "CardioLogLite").GetResponse())
				Assert.Equal(Site.Root + "CardioLogLite/LicenseExpired.aspx", response.ResponseUri.ToString());
			// cont.aspx frames the URL given in its query.
			Assert.Contains("src=\"http://portal/a.aspx\"", Site.Get("CardioLogLite/CLPage/cont.aspx?url=http%3A%2F%2Fportal%2Fa.aspx"));
			Assert.Contains("intro.aspx", Site.Get("CardioLogLite/Management/cont.aspx"));
			Assert.Contains("CardioLog Lite Management", Site.Get("CardioLogLite/Management/intro.aspx"));
			Assert.Contains("not supported", Site.Get("CardioLogLite/NotSupported.aspx"));
		}

		[Fact]
		public void DebugAndCategoriesServicesAnswer()
		{
			using (WebClient client = new WebClient())
			{
				client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
				// GetEmployees answers with a domain account, and Debug.asmx's GetLastEvents
				// answers with a DataSet for the last five temporary events.
				Assert.Contains("CORP\\jdoe", client.UploadString(Site.Root + "CardioLogAPI/Categories.asmx/GetEmployees", string.Empty));
				client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
				Assert.Contains("DataSet", client.UploadString(Site.Root + "CardioLogAPI/Debug.asmx/GetLastEvents", "temp=true&numberOfRows=5"));
			}
		}
	}
}
