/*
 * Integration tests that seed tab_event_log and the control tables directly, then post XML call
 * lists to the console's data pages and read the answers back as XML. InsertEvents, WhileDataRuns
 * and NewControl prepare rows. Post and Call build the request. Sets, Values and Expected turn
 * answers and expectations into the same comma-terminated strings so one Assert.Equal compares
 * whole bucket series. The time windows are fixed once per class load from the static Now fields,
 * so every test and its expectations share one clock reading. Each seeding helper empties
 * tab_event_log first, so a test sees only its own events.
 */
using System.Collections.Generic;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using CardioLog.API;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The console's data engine: Data.aspx, Export.aspx, Categories.aspx and getPath.aspx over events the tests insert.
	/// </summary>
	public class DataEngineTests
	{
		/// <summary>
		/// Read once and shared, so the windows below and the expectations built from them cannot
		/// drift apart during a run.
		/// </summary>
		static readonly DateTime Now = DateTime.Now;
		/// <summary>
		/// Start of the previous whole hour: at 14:37 this is 13:00, and the last-hour events fall
		/// between 13:00 and 13:59.
		/// </summary>
		static readonly DateTime LastHour = new DateTime(Now.Year, Now.Month, Now.Day, Now.Hour, 0, 0).AddHours(-1);
		static readonly DateTime Yesterday = DateTime.Today.AddDays(-1);
		/// <summary>
		/// First day of the previous month: in March this is 1 February.
		/// </summary>
		static readonly DateTime LastMonth = new DateTime(Now.Year, Now.Month, 1).AddMonths(-1);

		/// <summary>
		/// Page-view events: last hour at :05 (2) and :30 (1), yesterday at 03:10 (2) and 15:00 (1), last month on the
		/// 2nd (1) and the 10th (3); events outside those windows, and a CPU event, that no window counts.
		/// </summary>
		static void InsertEvents()
		{
			// Removes every event, not only the ones this class adds, so bucket counts start from
			// zero.
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_event_log");
			// Thirteen page-view times, with ids 1 to 13 in this order; index 3, index 7 and the
			// last one sit just outside the last-hour, yesterday and last-month windows.
			DateTime[] times = { LastHour.AddMinutes(5), LastHour.AddMinutes(5).AddSeconds(20), LastHour.AddMinutes(30), LastHour.AddHours(-1),
				Yesterday.AddHours(3).AddMinutes(10), Yesterday.AddHours(3).AddMinutes(50), Yesterday.AddHours(15), Yesterday.AddDays(-1),
				LastMonth.AddDays(1), LastMonth.AddDays(9), LastMonth.AddDays(9).AddHours(2), LastMonth.AddDays(9).AddHours(5), LastMonth.AddMonths(-1) };
			for (int i = 0; i < times.Length; i++)
				NewEvent(i + 1, times[i], 0);
			// A CPU event at the same minute as two page views, which no page-view rule may count.
			NewEvent(100, LastHour.AddMinutes(5), EventType.CPU.Id);
		}

		static void NewEvent(int id, DateTime time, int eventType)
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_event_log (id, timestamp, eventtype, url, splocation, username) VALUES (@id, @time, @type, 'http://portal/a.aspx', 'http://portal/a.aspx', 'CORP\\bob')",
				Util.Param("@id", id), Util.Param("@time", time), Util.Param("@type", eventType));
		}

		/// <summary>
		/// Posts to Data.aspx a chart over 2^19 page views of the last hour (it runs seconds), calls during() with the browser
		/// session its SQL session is recorded under once it is, and returns the answer.
		/// </summary>
		static string WhileDataRuns(Action<string> during)
		{
			// Seeds one page view, then each pass copies every row with its id shifted by n: 1, 2,
			// 4, … rows, so nineteen passes (n = 1 … 2^18) leave 524288 rows with ids 1 … 524288
			// and no duplicate.
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_event_log");
			NewEvent(1, LastHour.AddMinutes(5), 0);
			for (int n = 1; n < 1 << 19; n *= 2)
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "INSERT INTO tab_event_log (id, timestamp, eventtype, url, splocation, username) " +
					"SELECT id + @n, timestamp, eventtype, url, splocation, username FROM tab_event_log", Util.Param("@n", n));
			// Hourly chart over the last hour; all 524288 rows fall in minute 5 of it.
			int chart = NewControl("graph", "<prefs/>", -1, 8);
			// Emptied so that the scalar query in SqlSession can only find the session of the
			// request started below.
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_sql_sessions");
			try
			{
				// Runs on a pool thread so that this thread can poll the session table while the
				// page's query is still executing.
				Task<string> answer = Task.Run(() => Post("Data.aspx", "<calls>" + Call(chart, "FlexChart", "get", "<prefs/>") + "</calls>"));
				string session = null;
				// Polls every 20 ms, at most 600 times (about 12 seconds), and stops early once a
				// session is seen or the answer has arrived; session stays null if neither
				// happens.
				for (int i = 0; i < 600 && session == null && !answer.IsCompleted; i++, Thread.Sleep(20))
					session = SqlSession();
				// Called with whatever was found, null included; the caller's delegate decides
				// what to assert or do with it.
				during(session);
				// Blocks until the page answers.
				return answer.Result;
			}
			finally
			{
				// Drops the half-million rows even when during() or the request throws, so later
				// tests start from an empty log.
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_event_log");
			}
		}

		static string SqlSession()
		{
			// Reads the first browser session id in the table; the tests below expect null once no
			// row is left.
			return Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT browserSessionId FROM tab_sql_sessions");
		}

		/// <summary>
		/// A catalogue control of the type with a page-view rule over the window for each title (one "Views" if none is
		/// given), placed once; returns the instance id.
		/// </summary>
		static int NewControl(string type, string prefs, int timeFrame, int timeInterval, params string[] rules)
		{
			CatalogControl control = CatalogControl.New("Test " + type, 0, 1, type, "Chart", "", prefs, "<prefs/>", false, true);
			// With no titles one rule named "Views" is created; with several, each gets its own
			// rule and so its own category or series.
			foreach (string rule in rules.Length == 0 ? new[] { "Views" } : rules)
				CatalogRule.New(rule, 0, control.Id, 0, 0, 0, 0, "", "<prefs><timeFrame>" + timeFrame + "</timeFrame>" +
					(timeInterval == 0 ? "" : "<timeInterval>" + timeInterval + "</timeInterval>") + "</prefs>", true);
			// Places the control once and returns the new instance id from SCOPE_IDENTITY, which
			// the calls address as controlId.
			return Convert.ToInt32(Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_controls_instances (controlId) VALUES (@id); SELECT SCOPE_IDENTITY()", Util.Param("@id", control.Id)));
		}

		internal static string Post(string page, string xml)
		{
			using (WebClient client = new WebClient())
			{
				// Every page gets the same three fields; exportTitle is only read by Export.aspx.
				NameValueCollection form = new NameValueCollection();
				form["xml"] = xml;
				form["username"] = "admin";
				form["exportTitle"] = "Views";
				// Posts as a form and decodes the body as UTF-8.
				return Encoding.UTF8.GetString(client.UploadValues(Site.Root + "CardioLogLite/Data/" + page, form));
			}
		}

		static string Call(int id, string type, string action, string prefs)
		{
			// Id, type, action and prefs are concatenated as they are, so prefs must already be
			// well-formed XML.
			return "<call controlId='" + id + "' controlType='" + type + "' action='" + action + "'><prefs>" + prefs + "</prefs></call>";
		}

		static string Sets(XmlDocument doc, int id)
		{
			// Selects the set values of that control's datasets in document order.
			return Values(doc, "//call[@controlId='" + id + "']/data/dataset/set/@value");
		}

		static string Values(XmlDocument doc, string xpath)
		{
			StringBuilder values = new StringBuilder();
			// Each value is followed by a comma, so two values give "3,3," and no match gives an
			// empty string.
			foreach (XmlNode node in doc.SelectNodes(xpath))
				values.Append(node.Value).Append(',');
			return values.ToString();
		}

		static string Expected(int count, params int[] at)
		{
			// One zero-filled bucket per slot; count must exceed every index given.
			int[] values = new int[count];
			// at holds index, amount pairs; amounts for a repeated index add up, and an odd-length
			// at reads past its end and throws.
			for (int i = 0; i < at.Length; i += 2)
				values[at[i]] += at[i + 1];
			// Same trailing-comma form as Values: Expected(3, 1, 2) gives "0,2,0,".
			return string.Join(",", Array.ConvertAll(values, v => v.ToString())) + ",";
		}

		[Fact]
		public void DataFeedCountsEventsPerBucketForChartMeterAndTable()
		{
			InsertEvents();
			int hourly = NewControl("graph", "<prefs><ctitle>Last hour</ctitle></prefs>", -1, 8);
			int daily = NewControl("graph", "<prefs><ctitle>Yesterday</ctitle></prefs>", -2, 1);
			int monthly = NewControl("graph", "<prefs><ctitle>Last month</ctitle></prefs>", -4, 2);
			int meter = NewControl("meter", "<prefs/>", -2, 0);
			int table = NewControl("report", "<prefs><column id='startTime' title='Start time' type='date'/><column id='count' title='Page views' type='number'/></prefs>", -1, 8);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Post("Data.aspx", "<calls>" + Call(hourly, "FlexChart", "get", "<prefs/>") + Call(daily, "FlexChart", "get", "<prefs/>") +
				Call(monthly, "FlexChart", "get", "<prefs/>") + Call(meter, "Meter", "get", "<prefs/>") + Call(table, "Report", "get", "<prefs/>") + "</calls>"));

			// Minute 5 holds two events (00 and 20 seconds) and minute 30 one; the event an hour
			// earlier and the CPU event are absent.
			Assert.Equal(Expected(60, 5, 2, 30, 1), Sets(doc, hourly));
			// in the first hours of a day the last hour's events are yesterday's too
			List<int> yesterday = new List<int> { 3, 2, 15, 1 };
			// The three events inserted at yesterday's times.
			int yesterdayEvents = 3;
			// The four times of the last-hour group, including the one an hour before it; run at
			// 00:20, all four fall yesterday (22:00 to 23:30) and add to their hours.
			foreach (DateTime time in new[] { LastHour.AddMinutes(5), LastHour.AddMinutes(5).AddSeconds(20), LastHour.AddMinutes(30), LastHour.AddHours(-1) })
				if (time.Date == Yesterday)
				{
					yesterday.AddRange(new[] { time.Hour, 1 });
					yesterdayEvents++;
				}
			Assert.Equal(Expected(24, yesterday.ToArray()), Sets(doc, daily));
			// The 2nd is index 1 with one event, the 10th is index 9 with three, and the month's
			// day count sets the number of buckets.
			Assert.Equal(Expected(DateTime.DaysInMonth(LastMonth.Year, LastMonth.Month), 1, 1, 9, 3), Sets(doc, monthly));
			// The meter's data is markup carried as text, so the count is cut out between the
			// first value tags rather than selected.
			Assert.Equal(yesterdayEvents.ToString(), doc.SelectSingleNode("//call[@controlId='" + meter + "']/data").InnerText.Split(new[] { "<value>", "</value>" }, StringSplitOptions.None)[1]);

			XmlDocument report = new XmlDocument();
			// The report's table arrives as escaped markup inside data and is parsed as a document
			// of its own.
			report.LoadXml(doc.SelectSingleNode("//call[@controlId='" + table + "']/data").InnerText);
			Assert.Equal("Page views", report.SelectSingleNode("//thead/td[@id='count']").InnerText);
			// Only buckets with events become rows here: the first two are minute 5 with 2 and
			// minute 30 with 1, each start time in yyyyMMddHHmmss form.
			Assert.Equal(LastHour.AddMinutes(5).ToString("yyyyMMddHHmmss") + " 2|" + LastHour.AddMinutes(30).ToString("yyyyMMddHHmmss") + " 1|",
				string.Concat(Array.ConvertAll(new XmlNode[] { report.SelectNodes("//tr")[0], report.SelectNodes("//tr")[1] }, tr => tr.ChildNodes[0].InnerText + " " + tr.ChildNodes[1].InnerText + "|")));
			// Compared with DateTime.ToString(), so the expectation uses the test process's
			// current culture.
			Assert.Equal(LastHour.ToString(), report.SelectSingleNode("//startTime").InnerText);
		}

		/// <summary>
		/// Charts of two rules, one titled with an apostrophe, braces and an ampersand: by rule (the titles are the
		/// categories) in Chart's and FlexChart's form, and over time (the titles name the series) in Chart's.
		/// </summary>
		[Fact]
		public void ChartsTakeRuleTitlesAsTheyAre()
		{
			InsertEvents();
			// Grouping by rule turns each rule into one category instead of a time series.
			string title = "Partners' views {EMEA} & more", byRule = "<prefs><grouping><option selected='true' value='rule'/></grouping></prefs>";
			// The title rule is created before "Views", and the expected lists keep that order.
			int chart = NewControl("graph", byRule, -1, 8, title, "Views");
			int flexChart = NewControl("graph", byRule, -1, 8, title, "Views");
			int series = NewControl("graph", "<prefs/>", -1, 8, title, "Views");
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Post("Data.aspx", "<calls>" + Call(chart, "Chart", "get", "<prefs/>") + Call(flexChart, "FlexChart", "get", "<prefs/>") +
				Call(series, "Chart", "get", "<prefs/>") + "</calls>"));
			Assert.Equal(title + ",Views,", Values(doc, "//call[@controlId='" + chart + "']/data/graph/categories/category/@name"));
			// Both rules count the same three page views of the last hour.
			Assert.Equal("3,3,", Values(doc, "//call[@controlId='" + chart + "']/data/graph/dataset/set/@value"));
			Assert.Equal(title + ",Views,", Values(doc, "//call[@controlId='" + flexChart + "']/data/categories/category/@name"));
			Assert.Equal("3,3,", Sets(doc, flexChart));
			Assert.Equal(title + ",Views,", Values(doc, "//call[@controlId='" + series + "']/data/graph/dataset/@seriesname"));
		}

		[Fact]
		public void DataFeedSavesPrefsOnceAndPagesTablesPerDataset()
		{
			InsertEvents();
			int table = NewControl("report", "<prefs><column id='count' title='Views'/></prefs>", -1, 8);
			string saved = "<prefs><ctitle>Saved &amp; kept</ctitle><column id='count' title='Views'/></prefs>";
			XmlDocument doc = new XmlDocument();
			// A save call asking for rows 1 to 5 of the table.
			doc.LoadXml(Post("Data.aspx", "<calls><call controlId='" + table + "' controlType='Report' action='save' from='1' to='5'><prefs>" + saved + "</prefs></call></calls>"));
			// The saved call is answered once, not once for saving and again for reading.
			Assert.Equal(1, doc.SelectNodes("//call").Count);
			// The stored prefs come back in XmlDocument's serialization: double quotes, a space
			// before "/>", and the entity kept.
			Assert.Equal("<prefs><ctitle>Saved &amp; kept</ctitle><column id=\"count\" title=\"Views\" /></prefs>", new CLControl(table).Prefs);
			// Only two buckets have events, so the page is cut to rows 1 to 2 of a total of 2.
			Assert.Contains("<tbody from='1' to='2' total='2'>", doc.SelectSingleNode("//call/data").InnerText);
		}

		[Fact]
		public void ExportWritesTableAsSpreadsheet()
		{
			Assert.Contains("action=\"Export.aspx\"", Site.Get("CardioLogLite/Data/exportForm.aspx"));
			InsertEvents();
			string prefs = "<prefs><ctitle>Hour</ctitle><column id='startTime' title='Start time' type='date'/><column id='count' title='Page views' type='number'/></prefs>";
			int table = NewControl("report", "<prefs/>", -1, 8);
			XmlDocument book = new XmlDocument();
			book.LoadXml(Post("Export.aspx", "<calls>" + Call(table, "Report", "get", prefs) + "</calls>"));
			XmlNamespaceManager ns = new XmlNamespaceManager(book.NameTable);
			ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
			// The sheet name joins the sheet number, the control's name and the ctitle sent in the
			// call's prefs, not the placed control's empty prefs.
			Assert.Equal("1.Test report - Hour", book.SelectSingleNode("//ss:Worksheet/@ss:Name", ns).Value);
			XmlNodeList rows = book.SelectNodes("//ss:Worksheet/ss:Table/ss:Row", ns);
			// Row 0 holds the title, row 2 the column titles, and rows 3 and 4 the two buckets
			// with events.
			Assert.Equal("Start timePage views", rows[2].InnerText);
			Assert.Equal("2", rows[3].ChildNodes[1].InnerText);
			Assert.Equal("1", rows[4].ChildNodes[1].InnerText);
		}

		/// <summary>
		/// A workbook of a chart by the hour over last week and one by rule, both with a rule titled with braces and an
		/// ampersand, and of a table and a meter whose titles hold an ampersand: each sheet's title and cells as they are,
		/// the hours as their labels.
		/// </summary>
		[Fact]
		public void ExportWritesTitlesAndCategoriesAsTheyAre()
		{
			// No events are inserted here, so the assertions read only titles and labels, never
			// counts; "&amp;" must come back as "&".
			string title = "Sales & Support {EMEA}", prefs = "<prefs><ctitle>Q&amp;A</ctitle></prefs>";
			int hourly = NewControl("graph", "<prefs/>", -3, 1, title);
			int byRule = NewControl("graph", "<prefs/>", -1, 8, title, "Views");
			int table = NewControl("report", "<prefs/>", -1, 8);
			int meter = NewControl("meter", "<prefs/>", -2, 0);
			XmlDocument book = new XmlDocument();
			book.LoadXml(Post("Export.aspx", "<calls>" + Call(hourly, "FlexChart", "get", prefs) +
				Call(byRule, "FlexChart", "get", prefs.Replace("</prefs>", "<grouping><option selected='true' value='rule'/></grouping></prefs>")) +
				Call(table, "Report", "get", prefs) + Call(meter, "Meter", "get", prefs) + "</calls>"));
			XmlNamespaceManager ns = new XmlNamespaceManager(book.NameTable);
			ns.AddNamespace("ss", "urn:schemas-microsoft-com:office:spreadsheet");
			XmlNodeList sheets = book.SelectNodes("//ss:Worksheet/ss:Table", ns);
			string[] controls = { "graph", "graph", "report", "meter" };
			for (int i = 0; i < controls.Length; i++)
				Assert.Equal("Test " + controls[i] + " - Q&A", sheets[i].SelectSingleNode("ss:Row", ns).InnerText);
			// The Sunday that starts last week, since Sunday is DayOfWeek 0: on Wednesday the 17th
			// this gives 17 - 7 - 3 = the 7th.
			DateTime lastWeek = DateTime.Today.AddDays(-7 - (int)DateTime.Today.DayOfWeek);
			Assert.Equal(title, sheets[0].SelectNodes("ss:Row", ns)[2].ChildNodes[1].InnerText);
			// The first hour label is that Sunday's date followed by hour "00".
			Assert.Equal(lastWeek.ToString("yyyyMMdd") + "00", sheets[0].SelectNodes("ss:Row", ns)[3].ChildNodes[0].InnerText);
			// In the by-rule sheet the title is a category in the first cell of row 3.
			Assert.Equal(title, sheets[1].SelectNodes("ss:Row", ns)[3].ChildNodes[0].InnerText);
		}

		[Fact]
		public void DataRequestRecordsItsSqlSessionWhileItRuns()
		{
			// While the query runs its browser session is in tab_sql_sessions, and the chart's one
			// bucket counts every seeded row.
			Assert.Contains("<set value=\"524288\" />", WhileDataRuns(session => Assert.NotNull(session)));
			// The row is gone once the request has finished.
			Assert.Null(SqlSession());
		}

		[Fact]
		public void KillingABrowserSessionEndsItsRunningQuery()
		{
			Assert.Contains("Could not retrieve chart data: Cannot continue the execution because the session is in the kill state.",
				WhileDataRuns(SQLSessionManager.Kill));
			// The killed request removes its session row too.
			Assert.Null(SqlSession());
		}

		[Fact]
		public void CategoriesAndPathsAnswer()
		{
			Assert.Contains("<Category id=\"1\">Department</Category>", Site.Get("CardioLogLite/Data/Categories.aspx"));
			// Values of category 1 filtered by the term "and".
			string values = Site.Get("CardioLogLite/Data/Categories.aspx?action=getCategoryValues&id=1&term=and");
			Assert.Contains(">Research and Development</value>", values);
			Assert.DoesNotContain("Sales", values);
			Assert.Contains("<error>Invalid category ID</error>", Site.Get("CardioLogLite/Data/Categories.aspx?action=getCategoryValues&id=x"));

			// Three nodes chained root, site, page; the root has no parent.
			Guid root = Guid.NewGuid(), site = Guid.NewGuid(), page = Guid.NewGuid();
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_sharepoint_tree");
			foreach (object[] item in new[] { new object[] { root, null, "http://portal", "Portal" }, new object[] { site, root, "http://portal/hr", "HR" },
				new object[] { page, site, "http://portal/hr/a.aspx", "Forms" } })
				Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "INSERT INTO tab_sharepoint_tree (id, parentId, url, title, entityType) VALUES (@id, @parentId, @url, @title, 1)",
					Util.Param("@id", item[0]), Util.Param("@parentId", item[1]), Util.Param("@url", item[2]), Util.Param("@title", item[3]));
			// TreeUpdated is stamped with the current ticks after the rows are written.
			GlobalSettings.Set("OMAgent", "TreeUpdated", DateTime.Now.Ticks.ToString());
			// One line per id in the order given: the page's titles joined by " > " without the
			// root's, an empty line for "bad", then the site.
			Assert.Equal("HR > Forms\n\nHR\n", Site.Get("CardioLogLite/Data/getPath.aspx?ids=" + page + ",bad," + site));
		}
	}
}
