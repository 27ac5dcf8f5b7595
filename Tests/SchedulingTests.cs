using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using CardioLog.API;
using CardioLog.Services;
using CardioLog.Services.SystemServices;
using Xunit;

namespace Tests
{
	/// <summary>
	/// CardioLog.Services and CardioLog.Services.SystemServices: the scheduling service that start.sh runs, the handlers' schedule rule and the CPU sampling handler.
	/// </summary>
	public class SchedulingTests
	{
		/// <summary>
		/// CPU events these tests stored themselves; the others are the running service's.
		/// </summary>
		static int s_StoredHere;

		/// <summary>
		/// A handler's log that fails the test on the first entry.
		/// </summary>
		class FailingLog : IService
		{
			public void WriteToLog(int handlerId, string message, bool isError = false) { throw new Exception(message); }
			public void ClipLogFile(int serviceId) { }
			public void ClipLogFile(int serviceId, string logFilePath) { }
		}

		/// <summary>
		/// Waits for the running service's first CPU event (its CPUAgent instance runs at once).
		/// </summary>
		static bool ServiceStoredACPUEvent()
		{
			for (int i = 0; i < 60 && CPUEvents().Rows.Count - s_StoredHere < 1; i++)
				Thread.Sleep(500);
			return CPUEvents().Rows.Count - s_StoredHere >= 1;
		}

		static DataTable CPUEvents()
		{
			return Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT id, value FROM tab_temp_event_log WHERE eventtype = @cpu UNION ALL SELECT id, value FROM tab_event_log WHERE eventtype = @cpu",
				Util.Param("@cpu", EventType.CPU.Id)).Tables[0];
		}

		static string ServiceLog
		{
			get { return GlobalSettings.Get("Maintenance", "LogFilesPath") + "CardioLogServices.log"; }
		}

		[Fact]
		public void SchedulingServiceRunsItsHandlers()
		{
			// the seeded CPUAgent instance (interval schedule) runs at once, and its first run stores a CPU event;
			// the service is started again (through sc) as other tests empty the event tables
			string service = Util.GetSchedulingServiceName();
			CardioLog.API.SystemSettings.WinService.StopService(service);
			s_StoredHere = CPUEvents().Rows.Count;
			Assert.True(CardioLog.API.SystemSettings.WinService.StartService(service));
			Assert.True(ServiceStoredACPUEvent(), "the service stored no CPU event");

			string[] lines = File.ReadAllLines(ServiceLog);
			int started = Array.FindLastIndex(lines, l => l == "Message : Started");
			Assert.True(started >= 0, "no Started in " + ServiceLog);
			for (int i = started + 1; i < lines.Length; i++)
				Assert.DoesNotContain("Error   : ", lines[i]);
			string cpuLog = GlobalSettings.Get("Maintenance", "LogFilesPath") + new Handlers(2).LogFile;
			Assert.False(File.Exists(cpuLog) && File.ReadAllText(cpuLog).Contains("Error   : "), File.Exists(cpuLog) ? File.ReadAllText(cpuLog) : "");
		}

		[Theory]
		[InlineData(TimerType.Interval, 90000)]
		[InlineData(TimerType.Hourly, 90000)]
		[InlineData(TimerType.Hourly, -7200000)]
		[InlineData(TimerType.Daily, 90000)]
		[InlineData(TimerType.Weekly, 90000)]
		[InlineData(TimerType.Monthly, 90000)]
		public void HandlerIsReArmedBySchedule(TimerType type, long miliseconds)
		{
			CPUAgent handler = new CPUAgent();
			handler.HandlerTimerType = type;
			handler.TimerMiliseconds = miliseconds;
			DateTime now = DateTime.Now;
			long due = (long)typeof(Handler).GetMethod("CalculateNextTimeInterval", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, null);

			// Interval: after the interval; the others: the offset past the next hour, midnight, Sunday or 1st of the month
			DateTime boundary = now;
			switch (type)
			{
				case TimerType.Hourly: boundary = now.Date.AddHours(now.Hour + 1); break;
				case TimerType.Daily: boundary = now.Date.AddDays(1); break;
				case TimerType.Weekly: boundary = now.Date.AddDays(7 - (int)now.DayOfWeek); break;
				case TimerType.Monthly: boundary = new DateTime(now.Year, now.Month, 1).AddMonths(1); break;
			}
			DateTime next = boundary.AddMilliseconds(miliseconds);
			// a time already past runs at once
			double expected = Math.Max((next - now).TotalMilliseconds, 0);
			Assert.InRange(due, expected - 2000, expected + 2000);
		}

		/// <summary>
		/// A handler that counts its runs.
		/// </summary>
		class Counted : Handler
		{
			public int Runs;
			protected override void ActivateService() { Runs++; }
			public override void InitParameters(NameValueCollection parametersList) { }
		}

		/// <summary>
		/// A wait longer than a timer takes (4294967294 ms, about 49.7 days): a yearly run 4294967 seconds past new year (on
		/// any date), an unknown schedule type. The service's first timer and a run's next one wait it out in parts, and a
		/// wake before its end only waits on.
		/// </summary>
		[Theory]
		[InlineData(TimerType.Yearly, 4294967000L)]
		[InlineData((TimerType)6, 0)]
		public void HandlerWaitsOutALongWaitInParts(TimerType type, long miliseconds)
		{
			Counted handler = new Counted();
			handler.HandlerTimerType = type;
			handler.TimerMiliseconds = miliseconds;
			handler.HandlerTimer = (Timer)typeof(ScheduleCardiologServices).GetMethod("CreateNewTimer", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { (int)type, miliseconds, new TimerCallback(handler.TimerElapsed), handler });
			// the timer's wake after the first part
			handler.TimerElapsed(null);
			Assert.Equal(0, handler.Runs);
			handler.HandlerTimer.Dispose();

			// a run, and the wake after the first part of the wait for the next one
			Counted ran = new Counted();
			ran.HandlerTimerType = type;
			ran.TimerMiliseconds = miliseconds;
			ran.HandlerTimer = new Timer(ran.TimerElapsed, ran, Timeout.Infinite, Timeout.Infinite);
			ran.TimerElapsed(null);
			ran.TimerElapsed(null);
			Assert.Equal(1, ran.Runs);
			ran.HandlerTimer.Dispose();
		}

		[Fact]
		public void CPUAgentStoresTheAverageAtOnceThenEveryTenMinutes()
		{
			ServiceStoredACPUEvent();
			int before = CPUEvents().Rows.Count;
			CPUAgent agent = new CPUAgent();
			agent.InitParameters(new NameValueCollection());
			agent.LogService = new FailingLog();

			agent.TimerElapsed(null);
			s_StoredHere++;
			DataTable events = CPUEvents();
			Assert.Equal(before + 1, events.Rows.Count);
			long newest = 0;
			string value = null;
			foreach (DataRow row in events.Rows)
				if (Convert.ToInt64(row["id"]) > newest && row["value"] != DBNull.Value && Convert.ToString(row["value"]) != string.Empty) { newest = Convert.ToInt64(row["id"]); value = Convert.ToString(row["value"]); }
			Assert.InRange(double.Parse(value, CultureInfo.CurrentCulture), 0, 100);

			// the next sample within ten minutes only adds to the average
			agent.TimerElapsed(null);
			Assert.Equal(before + 1, CPUEvents().Rows.Count);
		}

		[Fact]
		public void SchedulingServiceMailsTheAdministratorWhenItCannotStart()
		{
			// the service class run here, beside a copy of its exe without Settings.config
			string settings = Path.Combine(Path.GetDirectoryName(typeof(ScheduleCardiologServices).Assembly.Location), "Settings.config");
			File.Move(settings, settings + ".away");
			try
			{
				string smtpLog = Path.Combine(Site.Repository, ".run", "smtp.log");
				long size = new FileInfo(smtpLog).Length;
				typeof(ScheduleCardiologServices).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(new ScheduleCardiologServices(), new object[] { new string[0] });
				string mail = string.Empty;
				for (int i = 0; i < 20 && !mail.Contains("END MESSAGE"); i++, Thread.Sleep(250))
					using (FileStream stream = new FileStream(smtpLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						stream.Seek(size, SeekOrigin.Begin);
						mail = new StreamReader(stream).ReadToEnd();
					}
				Assert.Contains("Subject: CardioLog Lite Scheduling Service Error", mail);
				Assert.Contains("To: administrator@mail.example", mail);
				Assert.Contains("failed to start (error message: CardioLog Services settings file", mail);
			}
			finally
			{
				File.Move(settings + ".away", settings);
			}
		}
	}
}
