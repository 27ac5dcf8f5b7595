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
	/// 001/002: the scheduling service that start.sh runs, the handlers' schedule rule and the CPU sampling handler.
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
			// the seeded CPUAgent instance (interval schedule) runs at once, and its first run stores a CPU event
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
				if (Convert.ToInt64(row["id"]) > newest) { newest = Convert.ToInt64(row["id"]); value = (string)row["value"]; }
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
