/*
 * Exercises the usage-event pipeline against the running site and its database. Events are sent to
 * the collector page directly, through the tunnel page, and through SendEvent's private sender,
 * then read back from tab_temp_event_log and compared column by column. The Maintenance tests
 * store events through HandleEvent.HandleLog and call private Maintenance methods by reflection.
 * They check the stop without a licence, the archive, filter and move steps, and the page-views
 * quota mail. All but one test first empty the event tables, so their row counts depend only on
 * what the test itself stores.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using CardioLog.API;
using CardioLog.Services.SystemServices;
using Xunit;
using static Tests.Database;

namespace Tests
{
	/// <summary>
	/// Usage events end to end: the collector (ValvaRo), the tunnel (SPSAgent) joined to it, SendEvent (DalteRel) and the
	/// Maintenance handler with the API it calls.
	/// </summary>
	public class EventsTests
	{
		/// <summary>
		/// Absolute collector address, given to the tunnel as its u parameter so the tunnel
		/// forwards to this site's collector.
		/// </summary>
		static readonly string CollectorUrl = Site.Root + "EventCollector/monitor.aspx";

		/// <summary>
		/// The collected events with a page (the running scheduling service adds CPU events of its own).
		/// </summary>
		const string UsageEvents = "SELECT id FROM tab_temp_event_log WHERE url IS NOT NULL";

		/// <summary>
		/// Clears all event tables plus the black list and monitored sources, so filters set up by
		/// one test cannot change another test's counts.
		/// </summary>
		static void ResetEvents()
		{
			foreach (string table in new string[] { "tab_temp_event_log", "tab_event_log", "tab_archive_event_log", "tab_quarantine_event_log", "tab_black_list", "tab_monitored_sources" })
				Sql("DELETE FROM " + table);
		}

		/// <summary>
		/// One event as the browser agent writes it: k=v pairs, each value URL-encoded, each pair ended by '&amp;'.
		/// </summary>
		static string Event(params string[] keyValues)
		{
			// Each value is escaped with EscapeDataString so an '&' inside a URL (as in ?x=1&y=2)
			// cannot end its pair early. Event("t", "1", "u", "a b") gives
			// <event><![CDATA[t=1&u=a%20b&]]></event>.
			StringBuilder text = new StringBuilder("<event><![CDATA[");
			// keyValues must alternate key and value; with an odd count the last key has no value
			// and keyValues[i + 1] throws.
			for (int i = 0; i < keyValues.Length; i += 2)
				text.Append(keyValues[i]).Append('=').Append(Uri.EscapeDataString(keyValues[i + 1])).Append('&');
			return text.Append("]]></event>").ToString();
		}

		/// <summary>
		/// Stores one page-view event (et 0) by calling HandleEvent.HandleLog directly, with no
		/// HTTP, and returns its error text; callers expect an empty string on success.
		/// </summary>
		static string Store(string url, string user, string ip)
		{
			string error;
			NameValueCollection values = new NameValueCollection();
			values.Add("et", "0");
			values.Add("u", url);
			values.Add("username", user);
			values.Add("ip", ip);
			HandleEvent.HandleLog(values, out error);
			return error;
		}

		[Fact]
		public void CollectorStoresEvents()
		{
			ResetEvents();
			// Two events in one request: the first URL carries a query string, and the second adds
			// the extra keys X, Y and RI.
			string events = "<events>" + Event("t", "1", "et", "0", "u", "http://portal/sites/a/default.aspx?x=1&y=2") +
				Event("t", "2", "et", "7", "u", "http://portal/sites/a/default.aspx", "X", "a b", "Y", "c", "RI", "5") + "</events>";
			// The request-level username, session, browserType, ip and P3 are expected on every
			// stored row; %5C is the backslash in DOMAIN\bob.
			string answer = Site.Get("EventCollector/monitor.aspx?username=DOMAIN%5Cbob&session=S1&browserType=IE&ip=10.0.0.7&P3=p3&events=" +
				Uri.EscapeDataString(events));

			DataRowCollection rows = Rows("SELECT id, eventtype, t, url, splocation, referrerId, X, Y, username, session, browser, ip, P3 FROM tab_temp_event_log WHERE url IS NOT NULL ORDER BY id");
			Assert.Equal(2, rows.Count);
			// The success answer names one event id, and it must be the first stored row's id.
			Assert.Equal("<log><status id='0'>OK</status><event id='" + rows[0]["id"] + "'/></log>", answer);
			Assert.Equal("http://portal/sites/a/default.aspx?x=1&y=2", rows[0]["url"]);
			// splocation holds the first URL with its query string removed.
			Assert.Equal("http://portal/sites/a/default.aspx", rows[0]["splocation"]);
			// RI is stored as referrerId; the Convert calls keep the comparison independent of
			// each numeric column's provider type.
			Assert.Equal(new object[] { 7, 2L, 5L, "a b", "c", "DOMAIN\\bob", "S1", "IE", "10.0.0.7", "p3" },
				new object[] { Convert.ToInt32(rows[1]["eventtype"]), Convert.ToInt64(rows[1]["t"]), Convert.ToInt64(rows[1]["referrerId"]),
					rows[1]["X"], rows[1]["Y"], rows[1]["username"], rows[1]["session"], rows[1]["browser"], rows[1]["ip"], rows[1]["P3"] });
		}

		[Fact]
		public void CollectorAnswersErrorForEventWithoutType()
		{
			ResetEvents();
			// The event has no et key, so the collector answers status -1 and must store nothing.
			string answer = Site.Get("EventCollector/monitor.aspx?events=" + Uri.EscapeDataString("<events>" + Event("t", "1", "u", "http://portal/") + "</events>"));
			Assert.Equal("<log><status id='-1'><![CDATA[Error catched in EventCollector: Invalid event type '']]></status></log>", answer);
			Assert.Equal(0, Rows(UsageEvents).Count);
		}

		[Fact]
		public void TunnelStoresEventsThroughCollector()
		{
			ResetEvents();
			// The tunnel takes un and sessionId where the collector takes username and session.
			string answer = Site.Get("ValvaRo/tunnel.aspx?u=" + Uri.EscapeDataString(CollectorUrl) + "&browserType=Firefox&sessionId=S2&un=DOMAIN%5Cann&events=" +
				Uri.EscapeDataString("<events>" + Event("t", "3", "et", "0", "u", "http://portal/sites/b/page.aspx") + "</events>"));

			DataRowCollection rows = Rows("SELECT id, url, username, session, browser, ip FROM tab_temp_event_log WHERE url IS NOT NULL");
			Assert.Equal(1, rows.Count);
			Assert.Equal("<log><status id='0'>OK</status><event id='" + rows[0]["id"] + "'/></log>", answer);
			// The query sends no ip, yet the stored ip is the loopback address.
			Assert.Equal(new object[] { "http://portal/sites/b/page.aspx", "DOMAIN\\ann", "S2", "Firefox", "127.0.0.1" },
				new object[] { rows[0]["url"], rows[0]["username"], rows[0]["session"], rows[0]["browser"], rows[0]["ip"] });
		}

		[Fact]
		public void SendEventAnswersLicenceMessage()
		{
			// A raw SOAP 1.1 call to the public Events.asmx; without a licence the method answers
			// with a failure log instead of storing anything.
			string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
				"<SendEvent xmlns=\"http://tempuri.org/\"><userName>bob</userName><sessionId>S1</sessionId><eventType>0</eventType><url>http://portal/</url>" +
				"<param1>1</param1><param2>2</param2><userAgent>IE</userAgent><clientIP>10.0.0.1</clientIP></SendEvent></soap:Body></soap:Envelope>";
			string response;
			using (WebClient client = new WebClient())
			{
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				client.Headers["SOAPAction"] = "\"http://tempuri.org/SendEvent\"";
				response = client.UploadString(Site.Root + "CardioLogAPI/Events.asmx", envelope);
			}
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(response);
			// The log comes back as escaped text inside SendEventResult, so InnerText restores the
			// markup.
			Assert.Equal("<log><status id='-1'><![CDATA[Your product license does not support the 'Send Event' API web method.]]></status></log>",
				doc.GetElementsByTagName("SendEventResult")[0].InnerText);
		}

		/// <summary>
		/// SendEvent's call behind its licence check, three times in a row: the collector stores each event.
		/// </summary>
		[Fact]
		public void SendEventSendsEventsToCollector()
		{
			ResetEvents();
			DalteRel.Events service = new DalteRel.Events();
			// The private SendToCollector is invoked by reflection to get past the licence check.
			// Its arguments follow the SOAP order: user, session, type, url, param1, param2,
			// agent, client IP.
			for (int i = 1; i <= 3; i++)
				Assert.StartsWith("<log><status id='0'>OK</status>", (string)typeof(DalteRel.Events).GetMethod("SendToCollector", BindingFlags.Instance | BindingFlags.NonPublic)
					.Invoke(service, new object[] { "bob", "S3", "0", "http://portal/sites/c/" + i + ".aspx", string.Empty, string.Empty, "IE", "10.0.0.3" }));

			DataRowCollection rows = Rows("SELECT url, username, session, browser, ip FROM tab_temp_event_log WHERE url IS NOT NULL ORDER BY id");
			Assert.Equal(3, rows.Count);
			Assert.Equal(new object[] { "http://portal/sites/c/3.aspx", "bob", "S3", "IE", "10.0.0.3" },
				new object[] { rows[2]["url"], rows[2]["username"], rows[2]["session"], rows[2]["browser"], rows[2]["ip"] });
		}

		[Fact]
		public void MaintenanceStopsWithoutLicence()
		{
			ResetEvents();
			// LastRun is emptied so that a completed run would show up as a new value.
			GlobalSettings.Set("Maintenance", "LastRun", string.Empty);
			Assert.Equal(string.Empty, Store("http://portal/a.aspx", "u1", "1.1.1.1"));
			Maintenance maintenance = new Maintenance();
			maintenance.InitParameters(new NameValueCollection());
			ImportTests.Logged log = new ImportTests.Logged();
			maintenance.LogService = log;
			// ActivateService is private; InitParameters and the log service must be set before it
			// is invoked.
			typeof(Maintenance).GetMethod("ActivateService", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(maintenance, null);

			// Neither LastRun nor the stored event changes, because the run stops at the licence
			// check.
			Assert.Equal(string.Empty, GlobalSettings.Get("Maintenance", "LastRun"));
			Assert.Equal(1, Rows(UsageEvents).Count);
			// logged as an error with logging (verbose) off too
			Assert.Equal("True Missing or invalid product license.\n", log.Text);
		}

		/// <summary>
		/// The steps of a Maintenance run behind its licence check, in its order: archive, filters, move, LastRun.
		/// </summary>
		[Fact]
		public void MaintenanceMovesTemporaryEvents()
		{
			ResetEvents();
			try
			{
				// A two-year-old row with id -1 is expected to move into tab_archive_event_log
				// when ArchiveEvents runs.
				Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url) VALUES (-1, @old, 0, 'http://portal/old.aspx')", "@old", DateTime.Now.AddYears(-2));
				// Four temp events: one kept, one blocked by user name, one blocked by IP, and one
				// outside the monitored source added below.
				Assert.Equal(string.Empty, Store("http://portal/sites/a/1.aspx", "DOMAIN\\bob", "10.0.0.1"));
				Assert.Equal(string.Empty, Store("http://portal/sites/a/2.aspx", "DOMAIN\\crawler", "10.0.0.2"));
				Assert.Equal(string.Empty, Store("http://portal/sites/a/3.aspx", "DOMAIN\\bob", "10.0.0.66"));
				Assert.Equal(string.Empty, Store("http://other/sites/x.aspx", "DOMAIN\\bob", "10.0.0.1"));
				// A CPU event with no URL; it must reach tab_event_log with its value 12.5
				// unchanged.
				EventLog cpu = EventLog.New(Types.NullGuid, EntityType.Null, EventType.CPU, string.Empty, string.Empty, string.Empty, "12.5",
					string.Empty, string.Empty, string.Empty, 0L, string.Empty, -1, -1, string.Empty, string.Empty);
				Sql("INSERT INTO tab_black_list (username) VALUES ('DOMAIN\\crawler')");
				Sql("INSERT INTO tab_black_list (ip) VALUES ('10.0.0.66')");
				CardioLog.API.SystemSettings.MonitoredSources.New("http://portal/sites/a", "Site A", 10);

				EventLog.ArchiveEvents();
				// Black-list and monitored-source filters joined with OR: only 1.aspx reaches
				// tab_event_log, and no URL-bearing event is left in the temp table.
				string filter = CardioLog.API.BlackList.BlackList.GetBlackListFilter() + " OR " +
					CardioLog.API.SystemSettings.MonitoredSources.GetMonitoredSourcesFilter();
				EventLog.MigrateTempEvents(filter);
				GlobalSettings lastRun = new GlobalSettings("Maintenance", "LastRun");
				lastRun.Value = DateTime.Now.ToString("s");
				lastRun.Update();

				Assert.Equal(1, Rows("SELECT id FROM tab_archive_event_log WHERE id = -1").Count);
				DataRowCollection moved = Rows("SELECT url FROM tab_event_log WHERE url IS NOT NULL");
				Assert.Equal(1, moved.Count);
				Assert.Equal("http://portal/sites/a/1.aspx", moved[0]["url"]);
				Assert.Equal("12.5", Rows("SELECT value FROM tab_event_log WHERE id = " + cpu.Id)[0]["value"]);
				Assert.Equal(0, Rows(UsageEvents).Count);
				Assert.Equal(lastRun.Value, GlobalSettings.Get("Maintenance", "LastRun"));
			}
			finally
			{
				// Runs even on failure, so the black list and monitored source set here never
				// reach other tests.
				ResetEvents();
			}
		}

		[Fact]
		public void MaintenanceMailsWhenQuotaExceeded()
		{
			ResetEvents();
			// One page view is already logged for now, and one temp event is added; the quota
			// check is expected to send a warning and quarantine that temp event.
			Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url, splocation) VALUES (-2, @now, 0, 'http://portal/a.aspx', 'http://portal/a.aspx')", "@now", DateTime.Now);
			Assert.Equal(string.Empty, Store("http://portal/b.aspx", "u1", "1.1.1.1"));
			string log = Path.Combine(Site.Repository, ".run", "smtp.log");
			// Only mail written after this offset is read, so older warnings in smtp.log cannot
			// satisfy the test.
			long before = File.Exists(log) ? new FileInfo(log).Length : 0;

			Maintenance maintenance = new Maintenance();
			maintenance.InitParameters(new NameValueCollection());
			typeof(Maintenance).GetMethod("verifyPageViewsQuota", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(maintenance, null);

			string mail = string.Empty;
			// Polls up to 20 times, 250 ms apart (about 5 s), because the mail may appear after
			// the call returns. FileShare.ReadWrite lets the file be read while its writer holds
			// it open.
			for (int i = 0; i < 20 && !mail.Contains("Page Views Limit Exceeded"); i++, Thread.Sleep(250))
				using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					stream.Seek(before, SeekOrigin.Begin);
					mail = new StreamReader(stream).ReadToEnd();
				}
			Assert.Contains("Subject: CardioLog Warning: Page Views Limit Exceeded", mail);
			Assert.Contains("administrator@mail.example", mail);
			Assert.Equal(0, Rows(UsageEvents).Count);
			// The temp event ends up in tab_quarantine_event_log instead of tab_event_log.
			Assert.Equal(1, Rows("SELECT id FROM tab_quarantine_event_log").Count);
			// Not in a finally block, so the quarantined row is left behind when an assertion
			// fails.
			ResetEvents();
		}
	}
}
