using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using CardioLog.API;
using CardioLog.API.ErrorLoggers;
using CardioLog.API.SystemSettings;
using CardioLog.Services;
using Xunit;
using static Tests.Database;

namespace Tests
{
	/// <summary>
	/// The diagnostics: the status feed (DalteRel), the diagnostics service, the console's diagnostics, service-control
	/// and events pages. Each test starts from: the Maintenance handler ran and logged no error, the OffsiteAgent
	/// handler ran and its last log entry is an error, the report scheduler is scheduled (weekly, logging off), one monitored
	/// source with 2 processed events under its threshold 5.
	/// </summary>
	public class DiagnosticsTests : IDisposable
	{
		const string SourceUrl = "http://diagnostics.example/sites/hr";

		static string LogFolder
		{
			get { return GlobalSettings.Get("Maintenance", "LogFilesPath"); }
		}

		public DiagnosticsTests()
		{
			Clear();
			MonitoredSources.New(SourceUrl, "HR", 5);
			for (int i = 1; i <= 2; i++)
				Sql("INSERT INTO tab_event_log (id, timestamp, eventtype, url) VALUES (@id, @now, 0, @url)",
					"@id", 900000000 + i, "@now", DateTime.Now, "@url", SourceUrl + "/default.aspx");
			Ran(1, "Starting", null);
			Ran(3, "Offsite url is http://offsite.example/", "The offsite collector did not answer");
			HandlersInstances.New(4, 3, 0);
		}

		/// <summary>
		/// The handler ran now with logging on and wrote these entries; scheduled weekly, so the running scheduling
		/// service does not run it during the tests.
		/// </summary>
		static void Ran(int handlerId, string first, string error)
		{
			HandlersInstances.New(handlerId, 3, 0);
			HandlersParams.New(handlerId, "verbose", "1");
			GlobalSettings.Set(Handlers.GetHandlerNameByID(handlerId), "LastRun", DateTime.Now.ToString("s"));
			string log = LogFolder + new Handlers(handlerId).LogFile;
			File.Delete(log);
			IErrorLogger logger = new ErrorLoggerToFile(log);
			logger.LogInfo(first);
			if (error == null)
				logger.LogInfo("Finished");
			else
				logger.LogError(error);
		}

		static void Clear()
		{
			foreach (int handlerId in new int[] { 1, 3, 4 })
			{
				HandlersInstances.Delete(handlerId);
				HandlersParams.Delete(handlerId, "verbose");
			}
			Sql("DELETE FROM tab_monitored_sources");
			Sql("DELETE FROM tab_event_log WHERE id > 900000000");
		}

		/// <summary>
		/// Puts the seed's schedules and verbose flags of Maintenance and OffsiteAgent back: other tests run them.
		/// </summary>
		public void Dispose()
		{
			Clear();
			HandlersInstances.New(1, 2, 1800000);
			HandlersInstances.New(3, 0, 600000);
			HandlersParams.New(1, "verbose", "1");
			HandlersParams.New(3, "verbose", "1");
		}

		/// <summary>
		/// Posts a console page's form back as its LinkButton does, with the fields given.
		/// </summary>
		static string PostBack(string path, string button, NameValueCollection fields)
		{
			string page = Site.Get(path);
			foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
				fields[hidden.Groups[1].Value] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
			fields["__EVENTTARGET"] = button;
			using (WebClient client = new WebClient())
				return Encoding.UTF8.GetString(client.UploadValues(Site.Root + path, fields));
		}

		[Fact]
		public void StatusFeedReportsHandlersAndSources()
		{
			MonitoredSources.New(SourceUrl + "/default.aspx?a=1&b=2", "HR home", 1);
			XmlDocument feed = new XmlDocument();
			feed.LoadXml(Site.Get("CardioLogAPI/Monitor/Logs/monitor.aspx"));
			XmlNode maintenance = feed.SelectSingleNode("//service[@id='Maintenance']");
			Assert.Equal("OK", maintenance.Attributes["status"].Value);
			Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), maintenance.SelectSingleNode("lastRun/@start").Value.Substring(0, 10));
			XmlNode offsite = feed.SelectSingleNode("//service[@id='OffsiteAgent']");
			Assert.Equal("ERROR", offsite.Attributes["status"].Value);
			Assert.Equal("The offsite collector did not answer", offsite.SelectSingleNode("error").InnerText.Trim());
			Assert.Equal("ERROR", feed.SelectSingleNode("//cardiologServices/@status").Value);
			Assert.Equal("Enable Logging is off, cannot monitor service", feed.SelectSingleNode("//service[@id='CardioLogScheduler']/error").InnerText);

			XmlNode source = feed.SelectSingleNode("//source[@url='" + SourceUrl + "']");
			Assert.Equal("ERROR", source.Attributes["status"].Value);
			Assert.Equal("2", source.SelectSingleNode("processedEvents/@count").Value);
			Assert.Contains("processed (2) in the last 24 hours on " + SourceUrl + " is less than the threshold (5)", source.SelectSingleNode("error").InnerText);
			Assert.NotNull(feed.SelectSingleNode("//source[@url='" + SourceUrl + "/default.aspx?a=1&b=2']"));

			// the web service answers the same document
			using (WebClient client = new WebClient())
			{
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				client.Headers["SOAPAction"] = "\"http://tempuri.org/GetStatus\"";
				string answer = client.UploadString(Site.Root + "CardioLogAPI/MonitorWS.asmx",
					"<?xml version=\"1.0\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><GetStatus xmlns=\"http://tempuri.org/\" /></soap:Body></soap:Envelope>");
				Assert.Contains("<service id=\"OffsiteAgent\" status=\"ERROR\"", answer);
			}
		}

		/// <summary>
		/// The diagnostics service with the settings its start reads: the feed at this URL, every 200 ms.
		/// </summary>
		static CardioLogMonitoringServices Diagnostics(string feedUrl)
		{
			CardioLogMonitoringServices diagnostics = new CardioLogMonitoringServices();
			foreach (object[] field in new object[][] {
				new object[] { "m_MonitorWebServiceUrl", feedUrl }, new object[] { "m_ScheduleType", 0 }, new object[] { "m_Miliseconds", 200L },
				new object[] { "m_SMTPMailServer", "127.0.0.1:2525" }, new object[] { "m_SMTPRecipients", "administrator@mail.example" },
				new object[] { "m_LogFilesDirectory", LogFolder } })
				typeof(CardioLogMonitoringServices).GetField((string)field[0], BindingFlags.NonPublic | BindingFlags.Instance).SetValue(diagnostics, field[1]);
			return diagnostics;
		}

		/// <summary>
		/// On an Interval schedule the service's timer polls the feed at each tick, the third time and later too: each
		/// poll gives its connection back (Mono keeps two a host), also when the answer is not the feed's XML.
		/// </summary>
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void DiagnosticsServicePollsOnItsInterval(bool feedAnswers)
		{
			using (Listener feed = new Listener(feedAnswers ? Site.Get("CardioLogAPI/Monitor/Logs/monitor.aspx") : "Service Unavailable"))
			{
				CardioLogMonitoringServices diagnostics = Diagnostics(feed.Url);
				// as the service's start joins them
				Timer timer = (Timer)typeof(CardioLogMonitoringServices).GetMethod("CreateNewTimer", BindingFlags.NonPublic | BindingFlags.Static)
					.Invoke(null, new object[] { 0, 200L, new TimerCallback(diagnostics.TimerElapsed), diagnostics });
				typeof(CardioLogMonitoringServices).GetField("m_Timer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(diagnostics, timer);
				for (int i = 0; i < 120 && feed.Queries.Count < 3; i++)
					Thread.Sleep(250);
				diagnostics.Dispose();
				Assert.True(feed.Queries.Count >= 3, feed.Queries.Count + " polls");
			}
		}

		/// <summary>
		/// On a yearly schedule 4294967 seconds past new year the wait is longer than a timer takes (4294967294 ms, about
		/// 49.7 days) on any date: the service's timer waits it out in parts, and a wake before its end does not poll.
		/// </summary>
		[Fact]
		public void DiagnosticsServiceWaitsOutAYearInParts()
		{
			using (Listener feed = new Listener(Site.Get("CardioLogAPI/Monitor/Logs/monitor.aspx")))
			{
				CardioLogMonitoringServices diagnostics = Diagnostics(feed.Url);
				Timer timer = (Timer)typeof(CardioLogMonitoringServices).GetMethod("CreateNewTimer", BindingFlags.NonPublic | BindingFlags.Static)
					.Invoke(null, new object[] { 5, 4294967000L, new TimerCallback(diagnostics.TimerElapsed), diagnostics });
				typeof(CardioLogMonitoringServices).GetField("m_Timer", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(diagnostics, timer);
				diagnostics.TimerElapsed(null);
				diagnostics.Dispose();
				Assert.Empty(feed.Queries);
			}
		}

		[Fact]
		public void DiagnosticsServiceMailsAnAlertForAStoppedSchedulingService()
		{
			// no test handlers when the scheduling service starts again
			Dispose();
			string scheduler = Util.GetSchedulingServiceName();
			Assert.True(WinService.IsRunning(scheduler));
			string smtpLog = Path.Combine(Site.Repository, ".run", "smtp.log");
			long size = new FileInfo(smtpLog).Length;
			Assert.True(WinService.StopService(scheduler));
			try
			{
				CardioLogMonitoringServices diagnostics = Diagnostics(Site.Root + "CardioLogAPI/Monitor/Logs/monitor.aspx");
				typeof(CardioLogMonitoringServices).GetMethod("ActivateService", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(diagnostics, null);

				string mail = string.Empty;
				for (int i = 0; i < 20 && !mail.Contains("is stopped"); i++, Thread.Sleep(250))
					using (FileStream stream = new FileStream(smtpLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						stream.Seek(size, SeekOrigin.Begin);
						mail = Regex.Replace(new StreamReader(stream).ReadToEnd(), "=\r?\n", string.Empty);
					}
				Assert.Contains("Subject: CardioLog Lite Diagnostics Service Alert", mail);
				Assert.Contains("To: administrator@mail.example", mail);
				Assert.Contains("The CardioLog Schedule Service is stopped.", mail);
			}
			finally
			{
				Assert.True(WinService.StartService(scheduler));
			}
		}

		[Fact]
		public void DashboardListsServicesAndSources()
		{
			string page = Site.Get("CardioLogLite/Management/Monitor/default.aspx");
			Assert.Contains("Scheduling service</a></td><td>Started", page);
			Assert.Contains("Diagnostics service</a></td><td>Started", page);
			Assert.Contains("new Service('1', 'Maintenance Service', 'True');", page);
			Assert.Contains("new Service('3', 'Offsite Usage Data Service', 'True');", page);
			Assert.Contains("new Source('" + SourceUrl + "', 'HR', 5, 'False');", page);
		}

		[Fact]
		public void ServiceStatusShowsOkForAServiceWithNoError()
		{
			// flagged as failing by the dashboard, but the feed has no error for it
			string page = Site.Get("CardioLogLite/Management/Monitor/ServiceStatus.aspx?itemId=1&status=False");
			Assert.Contains("Maintenance Service last runtime was at", page);
			Assert.Matches("id=\"statusDiv\"[^>]*color:black;[^>]*>OK<", page);
			page = Site.Get("CardioLogLite/Management/Monitor/ServiceStatus.aspx?itemId=3&status=False");
			Assert.Matches("id=\"statusDiv\"[^>]*>The offsite collector did not answer", page);
		}

		[Fact]
		public void AddingAMonitoredSourceTwiceSaysItExists()
		{
			NameValueCollection fields = new NameValueCollection { { "txtUrl", "http://diagnostics.example/sites/it" }, { "txtTitle", "IT" }, { "txtThreshold", "10" } };
			Assert.DoesNotContain("callback('", PostBack("CardioLogLite/Management/Monitor/addMonitoredSource.aspx", "btnSave", new NameValueCollection(fields)));
			Assert.Equal("IT", new MonitoredSources("http://diagnostics.example/sites/it").Title);
			Assert.Contains("dialogArguments.callback('This site already exists')", PostBack("CardioLogLite/Management/Monitor/addMonitoredSource.aspx", "btnSave", fields));
		}

		[Fact]
		public void ServicesPageRestartsTheDiagnosticsServiceAndShowsAHandlersLog()
		{
			string pidFile = Path.Combine(Site.Repository, ".run", "diagnostics.pid");
			string pid = File.ReadAllText(pidFile);
			Site.Get("CardioLogLite/Management/Services/default.aspx?action=restartService&id=1010");
			Assert.NotEqual(pid, File.ReadAllText(pidFile));
			Assert.True(WinService.IsRunning(Util.GetMonitoringServiceName()));

			string log = Site.Get("CardioLogLite/Management/Services/default.aspx?action=openLogFile&id=3");
			Assert.Contains("Message : Offsite url is http://offsite.example/<br />", log);
			Assert.Contains("Error   : The offsite collector did not answer", log);
			// and the site no longer holds the log open
			string fastcgi = File.ReadAllText(Path.Combine(Site.Repository, ".run", "fastcgi.pid")).Trim();
			using (System.Diagnostics.Process ls = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ls", "-l /proc/" + fastcgi + "/fd") { RedirectStandardOutput = true, UseShellExecute = false }))
				Assert.DoesNotContain(new Handlers(3).LogFile, ls.StandardOutput.ReadToEnd());
		}

		[Fact]
		public void EventsViewerListsTheLatestEvents()
		{
			string page = Site.Get("CardioLogLite/Data/EventsViewer.aspx");
			Assert.Contains("<table", page);
			Assert.Contains(SourceUrl + "/default.aspx", page);
		}

		[Fact]
		public void ServiceRunsAreCheckedAgainstTheLatestScheduledTime()
		{
			DateTime now = DateTime.Now;
			// daily at 00:00: a run today counts, one yesterday does not
			Assert.True(Util.DidServiceRun(2, 0, now.Date.AddSeconds(1)));
			Assert.False(Util.DidServiceRun(2, 0, now.Date.AddMinutes(-1)));
			// every 60 seconds: within two intervals
			Assert.True(Util.DidServiceRun(0, 60, now.AddSeconds(-100)));
			Assert.False(Util.DidServiceRun(0, 60, now.AddSeconds(-130)));
			// the next run: the next hour, the next day plus the seconds
			Assert.Equal(now.Date.AddHours(now.Hour + 1), Util.CalculateNextRuntime(1, 0));
			Assert.Equal(now.Date.AddDays(1).AddHours(1), Util.CalculateNextRuntime(2, 3600));
		}

		[Fact]
		public void ScAnswersForInstalledServicesOnly()
		{
			Assert.Equal("LocalSystem", WinService.GetServiceStartName(Util.GetSchedulingServiceName()));
			ApplicationException missing = Assert.Throws<ApplicationException>(() => WinService.IsRunning("No Such Service"));
			Assert.Contains("FAILED 1060", missing.Message);
		}
	}
}
