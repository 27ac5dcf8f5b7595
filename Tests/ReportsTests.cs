/*
 * Integration tests for reporting that run against a live site and its database through the Sql,
 * Rows and Site helpers. Each test that needs data calls Reset, builds a report from the "Site
 * Usage" template through TreeData, and then drives generation through GenerateReports.aspx, the
 * SOAP services or page classes. Private page and scheduler members are reached by reflection
 * through Call and the Any flags. Page objects are made without running their constructors, so
 * each test sets by hand the fields the called method reads. All tests share the same tables and
 * the SMTP log, so each test seeds what it checks.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Xml;
using CardioLog.API;
using CardioLog.Services.SystemServices;
using Xunit;
using static Tests.Database;

namespace Tests
{
	/// <summary>
	/// Reports: snapshots generated and stored (the console's GenerateReports), scheduled reports and their mail
	/// (CardioLogScheduler, behind its licence check), the Report Center's tables and a context report, the report actions
	/// of TreeData, and the console home's trees (behind its licence check).
	/// </summary>
	public class ReportsTests
	{
		#region Helpers

		/// <summary>
		/// Instance members of any visibility; static members are not matched, so Call and GetField
		/// cannot reach them.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
		/// <summary>
		/// Fixed ids for the seeded portal: the root, the site the reports cover, and a second site
		/// used as a copy target and in the permission checks.
		/// </summary>
		static readonly Guid PortalRoot = new Guid("7e570000-0000-0000-0000-000000000001");
		static readonly Guid PortalSite = new Guid("7e570000-0000-0000-0000-000000000002");
		static readonly Guid OtherSite = new Guid("7e570000-0000-0000-0000-000000000003");
		const string SiteUrl = "http://portal.example.com/sites/reports";
		const string Template = "5a1e0000-0000-0000-0000-000000000001";
		/// <summary>
		/// Two days back, so both Day and the day before are complete past days. Day.AddHours(-11)
		/// is 13:00 of the day before.
		/// </summary>
		static readonly DateTime Day = DateTime.Today.AddDays(-2);

		/// <summary>
		/// Finds the method by name only, so an overloaded name throws AmbiguousMatchException, and
		/// a missing one makes Invoke fail on null.
		/// </summary>
		static object Call(object target, string method, params object[] args)
		{
			try
			{
				return target.GetType().GetMethod(method, Any).Invoke(target, args);
			}
			catch (TargetInvocationException ex)
			{
				// Unwraps the reflection wrapper so a test fails with the invoked method's own
				// exception.
				throw ex.InnerException;
			}
		}

		/// <summary>
		/// Empty report trees and history; a portal of a root and two sites; three page views of the site on Day at 10:00
		/// and two the day before at 13:00 (a day of today would hold no full hour just after midnight).
		/// </summary>
		static void Reset()
		{
			// Tables are cleared before the portal is reseeded, so every test starts with no
			// reports, schedules, history or page views.
			foreach (string table in new string[] { "tab_vt_items", "tab_vt_permissions", "tab_reports", "tab_reports_schedule", "tab_reports_history",
				"tab_context_based_reports", "tab_sharepoint_tree", "tab_event_log" })
				Sql("DELETE FROM " + table);
			Sql("DELETE FROM tab_pages_controls WHERE owner <> 'DEFAULT'");
			Sql("DELETE FROM tab_pages WHERE owner <> 'DEFAULT'");
			// The root has no parent and entityType 5; both sites hang under it with entityType 1.
			Sql("INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, NULL, 'http://Root/', 'All', 5)", "@id", PortalRoot);
			Sql("INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, @parent, @url, 'Reports Site', 1)", "@id", PortalSite, "@parent", PortalRoot, "@url", SiteUrl);
			Sql("INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, @parent, 'http://portal.example.com/sites/other', 'Other Site', 1)", "@id", OtherSite, "@parent", PortalRoot);
			GlobalSettings.Set("OMAgent", "TreeUpdated", Guid.NewGuid().ToString());
			DateTime[] times = { Day.AddHours(10), Day.AddHours(10), Day.AddHours(10), Day.AddHours(-11), Day.AddHours(-11) };
			for (int i = 0; i < times.Length; i++)
				Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url, splocation) VALUES (@id, @time, 0, @url, @url)", "@id", i + 1, "@time", times[i], "@url", SiteUrl + "/default.aspx");
		}

		/// <summary>
		/// Always runs as the CARDIOLOG_REPORTS user on tree type 5. The query is appended raw, so
		/// callers escape any value that needs it.
		/// </summary>
		static string TreeData(string query)
		{
			return Site.Get("CardioLogLite/Tree/TreeData.aspx?userName=CARDIOLOG_REPORTS&treeType=5&" + query);
		}

		static Guid ReportsRoot
		{
			get { return Util.VTManager("CARDIOLOG_REPORTS").Root.Id; }
		}

		/// <summary>
		/// Takes the first row with that name and throws when there is none, so a name must be
		/// unique within a test.
		/// </summary>
		static Guid ReportId(string name)
		{
			return (Guid)Rows("SELECT id FROM tab_vt_items WHERE name = @name", "@name", name)[0]["id"];
		}

		/// <summary>
		/// A daily report of the site from the template "Site Usage", made through TreeData.
		/// </summary>
		static Guid NewReport(string name)
		{
			// scheduleType=1 makes the report daily, which the scheduler test relies on to find it
			// due at once.
			string xml = TreeData("action=createReportFromTemplate&entityName=" + name + "&entityParentId=" + ReportsRoot + "&basedOnId=" + PortalSite +
				"&basedOnTemplateId=" + Template + "&scheduleType=1");
			// The tree answer must list the new name before the id is looked up by that name.
			Assert.Contains("<NAME><![CDATA[" + name + "]]></NAME>", xml);
			return ReportId(name);
		}

		/// <summary>
		/// Builds a SOAP 1.1 envelope by concatenation, so body must already be escaped XML. The
		/// action names both the SOAPAction header and the body element in the tempuri.org
		/// namespace. WebClient throws WebException on an error status such as a SOAP fault.
		/// </summary>
		static string Soap(string path, string action, string body)
		{
			using (WebClient client = new WebClient())
			{
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				client.Headers["SOAPAction"] = "\"http://tempuri.org/" + action + "\"";
				return client.UploadString(Site.Root + path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
					"<" + action + " xmlns=\"http://tempuri.org/\">" + body + "</" + action + "></soap:Body></soap:Envelope>");
			}
		}

		/// <summary>
		/// Reads the SMTP log from a byte offset, up to 20 times 250 ms apart (about 5 seconds),
		/// until the expected text appears. It returns the last read either way, so the caller's
		/// assertions show what was actually mailed.
		/// </summary>
		static string MailsSince(long position, string expected)
		{
			string log = Path.Combine(Site.Repository, ".run", "smtp.log");
			string mail = string.Empty;
			for (int i = 0; i < 20 && !mail.Contains(expected); i++, Thread.Sleep(250))
				using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// The offset is the log length taken before the mails were sent, so only new
					// mail is returned. FileShare.ReadWrite lets the read go ahead while the mail
					// writer holds the file.
					stream.Seek(position, SeekOrigin.Begin);
					mail = new StreamReader(stream).ReadToEnd();
				}
			return mail;
		}

		#endregion

		[Fact]
		public void GenerateReports_StoresASnapshotOfEachControl()
		{
			Reset();
			Guid report = NewReport("Usage");

			XmlDocument response = new XmlDocument();
			// reportDate is passed as ticks of Day at midnight.
			response.LoadXml(Site.Get("CardioLogLite/data/GenerateReports.aspx?reportId=" + report + "&reportDate=" + Day.Ticks));
			XmlNodeList calls = response.SelectNodes("/root/report/call");
			// One call per control of the template's report.
			Assert.Equal(3, calls.Count);
			// The entity id in a control's prefs is stored as "0:" followed by the site id.
			Assert.Equal("0:" + PortalSite, calls[0].SelectSingleNode("prefs/prefs/entityId").InnerText);
			// Spaces are stripped so the cell matches however the table is indented; 3 is Day's
			// page views.
			Assert.Contains("<td>3</td>", calls[1].SelectSingleNode("data").InnerText.Replace(" ", string.Empty));

			DataRowCollection history = Rows("SELECT data, autoGenerated FROM tab_reports_history WHERE reportId = @id", "@id", report);
			Assert.Equal(1, history.Count);
			Assert.Equal(3, new XmlDocumentHelper(history[0]["data"].ToString()).Count("/report/call"));
			// A snapshot asked for by URL is stored as not generated automatically.
			Assert.Equal("0", history[0]["autoGenerated"].ToString());

			// a past date at 14:00 through the web service (24-hour clock)
			DateTime past = Day.AddDays(-1).AddHours(14);
			// executionDate is 14 digits, year to second, on a 24-hour clock. The answer echoes it
			// as dd/MM/yyyy HH:mm.
			string answer = Soap("CardioLogLite/data/GenerateReports.asmx", "GenerateReportByDate",
				"<username/><password/><executionDate>" + past.ToString("yyyyMMddHHmmss") + "</executionDate><reportId>" + report + "</reportId>");
			Assert.Contains("Report for " + past.ToString("dd/MM/yyyy") + " 14:00 was created", answer);
			history = Rows("SELECT data FROM tab_reports_history WHERE reportId = @id AND executionDate = @date", "@id", report, "@date", past);
			Assert.Equal(1, history.Count);
			// The day before Day holds the two views at 13:00, so its snapshot counts 2.
			Assert.Contains("<td>2</td>", history[0]["data"].ToString().Replace(" ", string.Empty));
		}

		/// <summary>
		/// Loads the XML in its constructor, so a bad string throws there; Count returns the number
		/// of nodes the XPath selects.
		/// </summary>
		class XmlDocumentHelper : XmlDocument
		{
			public XmlDocumentHelper(string xml) { LoadXml(xml); }
			public int Count(string xpath) { return SelectNodes(xpath).Count; }
		}

		[Fact]
		public void Scheduler_GeneratesDueReportsAndMailsTheirLink()
		{
			Reset();
			Guid report = NewReport("Daily");
			Sql("UPDATE tab_reports SET recipients = ' Manager@mail.example;;analyst@mail.example;' WHERE reportId = @id", "@id", report);
			// A new daily report is due at once.
			Assert.Equal(new Guid[] { report }, CLReport.DueReportItems("CARDIOLOG_REPORTS"));

			// the seeded parameters; the temp images folder is relative to the scheduling service's folder, its working directory
			NameValueCollection parameters = new Handlers(4).Parameters;
			// Writing the absolute path back into the collection is what the scheduler receives
			// from InitParameters.
			string images = parameters["tempImagesDir"] = Path.Combine(Util.ServicePath, parameters["tempImagesDir"]);
			// A file dated two days back in every timestamp, for DeleteTempImages to remove.
			File.WriteAllText(Path.Combine(images, "old.png"), string.Empty);
			File.SetCreationTime(Path.Combine(images, "old.png"), DateTime.Now.AddDays(-2));
			File.SetLastWriteTime(Path.Combine(images, "old.png"), DateTime.Now.AddDays(-2));
			CardioLogScheduler scheduler = new CardioLogScheduler();
			scheduler.InitParameters(parameters);
			// Any log write throws, so a step that logs a message fails the test instead of
			// passing silently.
			scheduler.LogService = new ThrowingLog();

			// its steps from behind the licence check, which refuses the run
			Assert.False(CardioLog.API.ProductLicense.ProductFeatures.IsValidReportScheduling);
			Call(scheduler, "DeleteTempImages");
			Assert.Empty(Directory.GetFiles(images));
			// An empty string is the result of a cache delete that succeeded.
			Assert.Equal(string.Empty, Util.DeleteControlsCache());
			long before = new FileInfo(Path.Combine(Site.Repository, ".run", "smtp.log")).Length;
			foreach (Guid id in CLReport.DueReportItems("CARDIOLOG_REPORTS"))
			{
				using (WebResponse response = WebRequest.Create(parameters["reportWebService"] + "?reportId=" + id + "&auto=1").GetResponse()) { }
				Call(scheduler, "SendMail", id.ToString());
			}
			// Records the run time in the setting that the scheduler itself writes.
			GlobalSettings lastRun = new GlobalSettings("CardioLogScheduler", "LastRun");
			lastRun.Value = DateTime.Now.ToString("s");
			lastRun.Update();
			// Waits for the second recipient, the last address in the list.
			string mail = MailsSince(before, "analyst@mail.example");
			Assert.Contains("manager@mail.example", mail);
			Assert.Contains("Subject: You've recieved a new report from CardioLog", mail);
			Assert.Contains("Daily", mail);
			Assert.Contains("http://127.0.0.1:8080/CardioLogLite/clreport/index.aspx?entityId=" + report, mail);
			Assert.Equal("1", Rows("SELECT autoGenerated FROM tab_reports_history WHERE reportId = @id", "@id", report)[0][0].ToString());
			// Generating the report moves it past its next run, so nothing is due.
			Assert.Empty(CLReport.DueReportItems("CARDIOLOG_REPORTS"));
			Assert.Equal("No scheduled reports to run.", new XmlDocumentHelper(Soap("CardioLogAPI/Catalog.asmx", "GenerateScheduledReports", string.Empty)).DocumentElement.InnerText);

			// DalteRel runs the due reports on demand
			Sql("UPDATE tab_reports_schedule SET nextRun = @past WHERE reportId = @id", "@past", DateTime.Now.AddMinutes(-1), "@id", report);
			Assert.StartsWith("Report ID: " + report, new XmlDocumentHelper(Soap("CardioLogAPI/Catalog.asmx", "GenerateScheduledReports", string.Empty)).DocumentElement.InnerText);
			// Two automatic snapshots now: the scheduler's and the catalog service's.
			Assert.Equal(2, Rows("SELECT historyId FROM tab_reports_history WHERE reportId = @id AND autoGenerated = 1", "@id", report).Count);
			Assert.Empty(CLReport.DueReportItems("CARDIOLOG_REPORTS"));
		}

		/// <summary>
		/// Log service that turns every written message into an exception; clipping does nothing.
		/// </summary>
		class ThrowingLog : IService
		{
			public void WriteToLog(int handlerId, string message, bool isError = false) { throw new Exception(message); }
			public void ClipLogFile(int serviceId) { }
			public void ClipLogFile(int serviceId, string logFilePath) { }
		}

		[Fact]
		public void ReportCenter_ShowsEachTableWithItsOwnColumns()
		{
			Reset();
			Guid report = NewReport("Tables");
			// Puts double quotes in the chart's title to check how they are escaped in the page
			// script.
			Sql("UPDATE tab_controls_instances SET prefs = replace(prefs, '<ctitle>Page views</ctitle>', '<ctitle>Page views \"today\"</ctitle>') " +
				"WHERE controlInstanceId IN (SELECT controlInstanceId FROM tab_pages_controls WHERE entityId = @id)", "@id", report);
			XmlDocument data = new XmlDocument();
			data.LoadXml(Site.Get("CardioLogLite/data/GenerateReports.aspx?reportId=" + report + "&reportDate=" + Day.Ticks));

			// GetUninitializedObject runs no constructor or field initializer, so js and ReportTR,
			// which DrawReport writes to, are set by hand.
			ReportCenter_index page = (ReportCenter_index)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ReportCenter_index));
			typeof(ReportCenter_index).GetField("js", Any).SetValue(page, new StringBuilder());
			HtmlTableRow row = new HtmlTableRow();
			typeof(ReportCenter_index).GetField("ReportTR", Any).SetValue(page, row);
			Call(page, "DrawReport", new CardioLog.API.CLPage(report, "CARDIOLOG_REPORTS", EntityType.Report), data);
			StringWriter html = new StringWriter();
			row.RenderControl(new HtmlTextWriter(html));

			// The marker appears twice, giving three pieces: the chart before it and two tables
			// after it.
			string[] tables = html.ToString().Split(new string[] { "pageViewTab" }, StringSplitOptions.None);
			Assert.Equal(3, tables.Length);
			Assert.Contains("FlexChart.swf", tables[0]);
			Assert.Contains("class='regText'", tables[1]);
			// The second table has different column settings: no regText cells, and its 3 sits in
			// a full-width cell.
			Assert.DoesNotContain("class='regText'", tables[2]);
			Assert.Contains("width='100%'><div>3</div>", tables[2]);
			// The title's quotes come through backslash-escaped inside a script string.
			Assert.Contains(", \"Chart\", \"Page views \\\"today\\\"\", \"", typeof(ReportCenter_index).GetField("js", Any).GetValue(page).ToString());

			// at run time the Report Center ends at the licence page; a control's web part is framed unless asked otherwise
			Assert.Contains("LicenseExpired", GetFinalUrl("CardioLogLite/ReportCenter/index.aspx?entityId=" + report));
			// exportWP frames the web part by default when no frame type is asked for.
			Assert.Contains("<FrameType>Default</FrameType>", Site.Get("CardioLogLite/ReportCenter/exportWP.aspx?entityId=" + report + "&controlId=2&controlType=Chart&title=Views"));
		}

		/// <summary>
		/// A report whose first control is inactive (no prefs to read) or is a table (its prefs name no item or group)
		/// offers the items and the users and groups filters.
		/// </summary>
		[Fact]
		public void ReportCenter_OffersTheFiltersWithoutTheFirstControlsPrefs()
		{
			// No Reset: the two prefs checks read only the document they are given.
			ReportCenter_index page = (ReportCenter_index)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ReportCenter_index));
			XmlDocument table = new XmlDocument();
			table.LoadXml("<prefs><ctitle>Page views by hour</ctitle><columns><column id='count' title='Page views' width='100%' type='number'/></columns></prefs>");
			// An empty document stands for an inactive control, and table for a table's prefs;
			// neither names an item or a group.
			foreach (XmlDocument prefs in new XmlDocument[] { new XmlDocument(), table })
			{
				Assert.False((bool)Call(page, "IsNoADFilterReport", prefs));
				Assert.False((bool)Call(page, "IsByUrlReport", prefs));
			}
		}

		/// <summary>
		/// A filter change posts the page's prefs (here a date range and a group, then a user and the group): the page's
		/// context copy counts only the page views inside the range and of the group's members, and of the user too.
		/// </summary>
		[Fact]
		public void ReportCenter_CountsTheChosenDateRangeAndUsersOrGroups()
		{
			Reset();
			foreach (string table in new string[] { "tab_users_groups", "tab_groups", "tab_users" })
				Sql("DELETE FROM " + table);
			foreach (string user in new string[] { "alice", "bob", "carol" })
				Sql("INSERT INTO tab_users (userAccountName) VALUES (@account)", "@account", "CORP\\" + user);
			Sql("INSERT INTO tab_groups (groupName) VALUES ('CORP\\Sales')");
			// The join keeps only alice, so she is the sole member of Sales.
			Sql("INSERT INTO tab_users_groups (userId, groupId) SELECT userId, groupId FROM tab_users, tab_groups WHERE userAccountName = 'CORP\\alice'");
			// on Day alice viewed the site twice, bob and carol once each; the day before alice and bob once each
			Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url, splocation) VALUES (6, @time, 0, @url, @url)", "@time", Day.AddHours(10), "@url", SiteUrl + "/default.aspx");
			// Ids 1, 2, 3 and 6 fall on Day (alice, alice, bob, carol); ids 4 and 5 fall on the
			// day before (alice, bob).
			string[] viewers = { "alice", "alice", "bob", "alice", "bob", "carol" };
			for (int i = 0; i < viewers.Length; i++)
				Sql("UPDATE tab_event_log SET username = @user WHERE id = @id", "@user", "CORP\\" + viewers[i], "@id", i + 1);
			string bob = Rows("SELECT userId FROM tab_users WHERE userAccountName = 'CORP\\bob'")[0][0].ToString();
			string sales = Rows("SELECT groupId FROM tab_groups")[0][0].ToString();
			Guid report = NewReport("Filtered");

			// Group alone: alice's two views on Day.
			Assert.Equal("2", FilteredPageViews(report, string.Empty, string.Empty, sales, "CORP\\Sales"));
			// Bob and the group together count alice's 2 plus bob's 1, which gives 3.
			Assert.Equal("3", FilteredPageViews(report, bob, "CORP\\bob", sales, "CORP\\Sales"));
		}

		/// <summary>
		/// The page views of Day that the Report Center's page class, behind its licence check, counts in its context copy
		/// of the report for the prefs that its filter row posts: the range Day to the next day, the site chosen in the
		/// tree, and the users and groups.
		/// </summary>
		static string FilteredPageViews(Guid report, string users, string userNames, string groups, string groupNames)
		{
			// Dates are written day first, the same way as the filter row and the context report
			// URL.
			string start = Day.ToString("dd/MM/yyyy"), end = Day.AddDays(1).ToString("dd/MM/yyyy");
			// 864000000000 ticks is one day (10,000,000 ticks a second times 86,400 seconds). The
			// range runs from Day to the next day.
			string prefs = "<prefs><timeframe>0</timeframe><timeinterval>864000000000</timeinterval><timeframe_START>" + start + "</timeframe_START>" +
				"<timeframe_END>" + end + "</timeframe_END><timeframe_TITLE>" + start + " - " + end + "</timeframe_TITLE><entityname>Reports Site</entityname>" +
				"<entityid>0:" + PortalSite + "</entityid><entitytree>0</entitytree><entityurl>http://</entityurl><customparam0>-1</customparam0>" +
				"<aduser>" + users + "</aduser><adusername>" + userNames + "</adusername><adgroup>" + groups + "</adgroup><adgroupname>" + groupNames + "</adgroupname></prefs>";
			ReportCenter_index page = (ReportCenter_index)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ReportCenter_index));
			// Stands in for the text area the filter row posts its prefs in.
			HtmlTextArea posted = new HtmlTextArea();
			posted.InnerText = prefs;
			// Pairs of field name and value, set by the loop below two at a time.
			object[] fields = { "currentPreferences", posted, "RootId", PortalRoot.ToString(), "ReportId", report.ToString(), "ReportName", "Filtered",
				"Report", new CardioLog.API.CLPage(report, "CARDIOLOG_REPORTS", EntityType.Report), "vtReportsTree", Util.VTManager("CARDIOLOG_REPORTS", true) };
			for (int i = 0; i < fields.Length; i += 2)
				typeof(ReportCenter_index).GetField((string)fields[i], Any).SetValue(page, fields[i + 1]);
			// readPreferences runs first, so that createReport builds from the posted prefs.
			Call(page, "readPreferences");
			Call(page, "createReport");
			XmlDocument data = new XmlDocument();
			// The context copy's data is kept as an XML string in ReportData.
			data.LoadXml((string)typeof(ReportCenter_index).GetField("ReportData", Any).GetValue(page));
			// The first set value of the chart call is the day's count.
			return data.SelectSingleNode("//call[@controlType='Chart']//set/@value").Value;
		}

		static string GetFinalUrl(string path)
		{
			// HttpWebRequest follows redirects by default, so ResponseUri is the page the request
			// ends on.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site.Root + path);
			using (WebResponse response = request.GetResponse())
				return response.ResponseUri.ToString();
		}

		[Fact]
		public void ContextBasedReport_ForAUrlAndADateRange()
		{
			Reset();
			string start = Day.ToString("dd/MM/yyyy"), end = Day.AddDays(1).ToString("dd/MM/yyyy");
			// The url parameter carries the site URL followed by a comma, escaped as one value.
			string answer = Site.Get("CardioLogLite/CLReport/contextBasedReport.aspx?url=" + Uri.EscapeDataString(SiteUrl + ",") + "&templateId=" + Template +
				"&timeframe=0&startDate=" + start + "&endDate=" + end + "&timeInterval=2");
			// The answer is passed as the message, so a failure shows the page's error.
			Assert.False(answer.StartsWith("Could not get context based report"), answer);

			DataRowCollection context = Rows("SELECT reportId, entityId, description FROM tab_context_based_reports");
			Assert.Equal(1, context.Count);
			Assert.Equal(PortalSite, (Guid)context[0]["entityId"]);
			// The context report's description is the date range as given.
			Assert.Equal(start + " - " + end, context[0]["description"].ToString());
			Guid report = (Guid)context[0]["reportId"];
			// The report is named after the template and the site, in the CONTEXT_BASED tree.
			Assert.Equal("Site Usage - Reports Site", Rows("SELECT name FROM tab_vt_items WHERE treeName = 'CONTEXT_BASED' AND id = @id", "@id", report)[0][0].ToString());
			// the range (its end day left out) holds Day's three page views, not the two of the day before nor today's none:
			// in the report's automatic snapshot and through the data feed
			string history = Rows("SELECT data FROM tab_reports_history WHERE reportId = @id AND autoGenerated = 1", "@id", report)[0][0].ToString();
			string snapshot = history.Replace(" ", string.Empty);
			Assert.Contains("<td>3</td>", snapshot);
			Assert.DoesNotContain("<td>2</td>", snapshot);
			// The layout row of the table control provides its id and prefs for a direct data
			// call.
			DataRow table = new CardioLog.API.CLPage(report, "CONTEXT_BASED", EntityType.Report).Layout.Select("type = 'report'")[0];
			string data = DataEngineTests.Post("Data.aspx", "<calls><call controlId='" + table["controlInstanceId"] + "' controlType='Report' action='get'><prefs>" +
				table["prefs"] + "</prefs></call></calls>").Replace(" ", string.Empty);
			Assert.Contains("<td>3</td>", data);
			Assert.DoesNotContain("<td>2</td>", data);
			// the chart's Excel export, of the call the Report Center keeps for the control, holds the range's day
			Assert.Contains("<Data ss:Type='Number'>3</Data>", DataEngineTests.Post("Export.aspx", "<calls>" +
				new XmlDocumentHelper(history).SelectSingleNode("//call[@controlType='Chart']").OuterXml + "</calls>"));
			// DalteRel lists the site's published templates
			CardioLog.API.CLPage.PublishTemplate(new Guid(Template), EntityType.Site);
			Assert.Contains("'" + Template + "','Site Usage';", Soap("CardioLogAPI/Reports/contextBasedReportWS.asmx", "getPublishedTemplates", "<url>" + SiteUrl + "</url>"));
			CardioLog.API.CLPage.UnPublishTemplate(new Guid(Template), EntityType.Site);
		}

		[Fact]
		public void ContextBasedReport_MissingReportEndsOnGeneralError()
		{
			// A random id matches no report.
			Assert.Contains(">ReportIsMissing</span>", Site.Get("CardioLogLite/CLReport/contextBasedReport.aspx?reportId=" + Guid.NewGuid() +
				"&startDate=01/01/2025&endDate=31/01/2025&timeInterval=2"));
		}

		[Fact]
		public void TreeData_CreatesEditsCopiesAndRemovesReports()
		{
			Reset();
			// scheduleType 0 with three columns; the answer carries the new id.
			string xml = TreeData("action=newReport&entityName=Empty&entityParentId=" + ReportsRoot + "&numOfColumns=3&scheduleType=0");
			Guid empty = ReportId("Empty");
			Assert.Contains("<ID>" + empty + "</ID>", xml);
			Assert.Equal(3, new CardioLog.API.CLPage(empty, "CARDIOLOG_REPORTS", EntityType.Report).NumberOfColumns);

			// The edit changes name, columns and schedule in one call; schedule 2 is read back
			// below.
			xml = TreeData("action=editReport&entityId=" + empty + "&entityName=Weekly&numOfColumns=1&scheduleType=2");
			Assert.Contains("<NAME><![CDATA[Weekly]]></NAME>", xml);
			Assert.Equal(2, new CardioLog.API.CLReport(empty, "CARDIOLOG_REPORTS").GetScheduleType());
			// a name with braces comes back in the tree
			Assert.Contains("<NAME><![CDATA[Weekly {1}]]></NAME>", TreeData("action=edit&id=" + empty + "&entityUrl=&entityName=" + Uri.EscapeDataString("Weekly {1}")));

			Guid usage = NewReport("Usage");
			// A copy is named after the report and the target entity, here "Usage - Other".
			xml = TreeData("action=copyReport&reportId=" + usage + "&entityId=" + OtherSite + "&entityName=Other&location=" + ReportsRoot);
			Guid copy = ReportId("Usage - Other");
			Assert.Contains("<ID>" + copy + "</ID>", xml);
			// The copy's first control points at the other site.
			Assert.Contains("<entityId>0:" + OtherSite + "</entityId>", new CardioLog.API.CLPage(copy, "CARDIOLOG_REPORTS", EntityType.Report).Layout.Rows[0]["prefs"].ToString());

			// No reportDate, so there is a history row for removeHistoryReport to delete.
			Site.Get("CardioLogLite/data/GenerateReports.aspx?reportId=" + copy);
			TreeData("action=removeHistoryReport&entityId=" + copy);
			Assert.Equal(0, Rows("SELECT historyId FROM tab_reports_history WHERE reportId = @id", "@id", copy).Count);

			xml = TreeData("action=removeReport&entityId=" + copy);
			Assert.DoesNotContain(copy.ToString(), xml);
			// Removing the report removes its page rows too.
			Assert.Equal(0, Rows("SELECT entityId FROM tab_pages WHERE entityId = @id", "@id", copy).Count);

			// the everyone row alone does not allow deleting
			Sql("DELETE FROM tab_vt_permissions WHERE entityId = @id", "@id", usage);
			VirtualTreePermissions.New("CARDIOLOG_REPORTS", string.Empty, usage, true, false, false, false, false, false);
			Assert.Contains("You are not authorized", TreeData("action=removeReport&entityId=" + usage));
			// nor changing, and the root's alone no adding under it
			Assert.Contains("You are not authorized", TreeData("action=editReport&entityId=" + usage + "&entityName=Renamed"));
			Assert.Equal(0, Rows("SELECT id FROM tab_vt_items WHERE name = 'Renamed'").Count);
			// The same single row on the root, so adding under it is refused too.
			VirtualTreePermissions.New("CARDIOLOG_REPORTS", string.Empty, ReportsRoot, true, false, false, false, false, false);
			Assert.Contains("You are not authorized", TreeData("action=addSilent&entityId=" + OtherSite));
			// The refused add leaves the site out of the report tree.
			Assert.Equal(0, Rows("SELECT id FROM tab_vt_items WHERE id = @id", "@id", OtherSite).Count);
			Assert.Contains("unknown action", TreeData("action=nothing"));

			// a template's name with a quote stays one string of the script that lists the templates
			TreeData("action=createTemplate&entityType=Area&baseTemplateId=&templateName=" + Uri.EscapeDataString("Manager's view"));
			string templates = TreeData("action=getTemplates&entityType=Area");
			// The new template is stored as a DEFAULT page, which Reset keeps, so it is removed
			// here.
			Sql("DELETE FROM tab_pages WHERE owner = 'DEFAULT' AND entityType = 3");
			Assert.Contains("', 'Manager\\u0027s view');", templates);
		}

		[Fact]
		public void ConsoleHome_DrawsTheTreesBehindItsCheck()
		{
			Reset();
			NewReport("Usage");
			NewReport("Bob's Usage");
			// Only vtReportsTree is set; drawReportsTree and drawAdministrationTree are called
			// directly on this object without running its constructor.
			CardioLog.index home = (CardioLog.index)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(CardioLog.index));
			typeof(CardioLog.index).GetField("vtReportsTree", Any).SetValue(home, Util.VTManager("CARDIOLOG_REPORTS", true));
			string reports = home.drawReportsTree();
			Assert.Contains("callFromTree('Report','" + ReportId("Usage") + "','Usage', this);\">Usage</a>", reports);
			Assert.Contains("callFromTree('Report','" + ReportId("Bob's Usage") + "','Bob\\u0027s Usage', this);\">Bob&#39;s Usage</a>", reports);
			string administration = home.drawAdministrationTree();
			Assert.Contains("Product License", administration);
			Assert.Contains("Reporting Data", administration);

			// at run time the console ends at the licence pages
			Assert.Contains("/CardioLogLite/License", GetFinalUrl("CardioLogLite/index.aspx"));
			Assert.Contains("LicenseExpired", GetFinalUrl("CardioLogLite/index.aspx?runonce=1"));
		}
	}
}
