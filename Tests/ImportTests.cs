using System;
using System.Collections.Generic;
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
	/// The import handlers: user categories (CategoryAgent, from DalteRel's Categories.asmx and the category source
	/// stand-in, persisted by CategoryManagerXml for the console's Categories lookup) and offsite events (OffsiteAgent,
	/// from the offsite collector stand-in). No licence passes, so their steps are called from behind the checks.
	/// </summary>
	public class ImportTests
	{
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		const string CategorySource = "http://127.0.0.1:8092/categories.aspx";
		const string Offsite = "http://127.0.0.1:8091/offsite.aspx";

		internal class Logged : IService
		{
			public string Text = string.Empty;
			public void WriteToLog(int handlerId, string message, bool isError = false) { Text += isError + " " + message + "\n"; }
			public void ClipLogFile(int serviceId) { }
			public void ClipLogFile(int serviceId, string logFilePath) { }
		}

		static object Call(object target, string method, params object[] args)
		{
			try
			{
				return (target as Type ?? target.GetType()).GetMethod(method, Private).Invoke(target is Type ? null : target, args);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}

		static string CategoriesFile
		{
			get { return GlobalSettings.Get("Maintenance", "LogFilesPath") + GlobalSettings.Get("CategoryAgent", "XmlTreeFileName"); }
		}

		/// <summary>
		/// The console's Categories lookup: every category's display name with its values' names.
		/// </summary>
		static Dictionary<string, List<string>> Lookup()
		{
			Dictionary<string, List<string>> categories = new Dictionary<string, List<string>>();
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Site.Get("CardioLogLite/Data/Categories.aspx"));
			foreach (XmlElement category in doc.SelectNodes("//Category"))
			{
				XmlDocument values = new XmlDocument();
				values.LoadXml(Site.Get("CardioLogLite/Data/Categories.aspx?action=getCategoryValues&term=&id=" + category.GetAttribute("id")));
				List<string> names = new List<string>();
				foreach (XmlNode value in values.SelectNodes("//value"))
					names.Add(value.InnerText);
				categories[category.InnerText] = names;
			}
			return categories;
		}

		static List<string> ValuesOf(string userName)
		{
			List<string> values = new List<string>();
			foreach (DataRow row in Rows("SELECT v.valueName FROM tab_category_values_users u, tab_category_values v " +
				"WHERE u.valueId = v.valueId AND u.userName = @user ORDER BY v.valueName", "@user", userName))
				values.Add((string)row[0]);
			return values;
		}

		/// <summary>
		/// The steps of a CategoryAgent run behind its checks, in GetXml's way: Categories.asmx's GetEmployees through
		/// WebServiceProxy written raw, the category source identified by the key handshake and copied node by node, into
		/// the categories file; then CategoryManagerXml.Persist, and the console's lookup lists what was stored.
		/// </summary>
		[Fact]
		public void CategoryAgentImportsCategories()
		{
			CategoryAgent agent = new CategoryAgent();
			agent.InitParameters(new NameValueCollection());
			Assert.Equal("AD Categories", Call(agent, "getUserCategoryServiceName", CategorySource));

			WebServiceProxy service = new WebServiceProxy(Site.Root + "CardioLogAPI/Categories.asmx", "GetEmployees", 60000);
			string employees = System.Web.HttpUtility.HtmlDecode((string)Call(service, "CallWebMethod", new object[] { new object[0] })).Replace("&", "&amp;");
			// a void method's answer has no result element
			Assert.Equal(string.Empty, Call(new WebServiceProxy(Site.Root + "CardioLogAPI/Sessions.asmx", "Kill", 60000), "CallWebMethod", new object[] { new object[0] }));
			using (XmlTextWriter writer = new XmlTextWriter(CategoriesFile, Encoding.UTF8))
			{
				writer.WriteStartElement("categories");
				writer.WriteRaw(employees);
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(CategorySource);
				request.Accept = "text/xml";
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
				using (XmlTextReader reader = new XmlTextReader(response.GetResponseStream()))
				{
					reader.WhitespaceHandling = WhitespaceHandling.None;
					reader.MoveToContent();
					do
						writer.WriteNode(reader, false);
					while (reader.Read());
				}
				writer.WriteEndElement();
			}

			Assert.Equal("6 users' categories loaded (12 values).", new CategoryManagerXml().Persist());
			Dictionary<string, List<string>> lookup = Lookup();
			Assert.Equal(new string[] { "Haifa", "Tel Aviv" }, lookup["Office"]);
			Assert.Equal(new string[] { "Junior", "Senior" }, lookup["Grade"]);
			Assert.Contains(lookup.Values, values => values.Count == 2 && values.Contains("20-29") && values.Contains("30-39"));
			Assert.Equal(new string[] { "Haifa", "Senior" }, ValuesOf("CORP\\alice"));
			Assert.Equal(3, ValuesOf("CORP\\asmith").Count);
		}

		/// <summary>
		/// A user in a later file gets that file's values in place of his old ones; a value no longer used stays
		/// listed, and a user not in the file keeps his.
		/// </summary>
		[Fact]
		public void CategoryManagerXmlReplacesUsersValues()
		{
			File.WriteAllText(CategoriesFile, "<categories><tree>" +
				"<item><userName>CORP\\dave</userName><categories><categoryValue><categoryName>Floor</categoryName><categoryValue>1</categoryValue></categoryValue></categories></item>" +
				"<item><userName>CORP\\erin</userName><categories><categoryValue><categoryName>Floor</categoryName><categoryValue>2</categoryValue></categoryValue></categories></item>" +
				"</tree></categories>");
			new CategoryManagerXml().Persist();
			File.WriteAllText(CategoriesFile, "<categories><tree>" +
				"<item><userName>CORP\\dave</userName><categories><categoryValue><categoryName>Floor</categoryName><categoryValue>3</categoryValue></categoryValue></categories></item>" +
				"</tree></categories>");
			Assert.Equal("1 users' categories loaded (1 values).", new CategoryManagerXml().Persist());

			Assert.Equal(new string[] { "3" }, ValuesOf("CORP\\dave"));
			Assert.Equal(new string[] { "2" }, ValuesOf("CORP\\erin"));
			Assert.Equal(new string[] { "1", "2", "3" }, Lookup()["Floor"]);
			Assert.Equal(1, Rows("SELECT categoryId FROM tab_categories WHERE categoryName = 'Floor'").Count);
		}

		/// <summary>
		/// With no URL configured the run writes an empty categories file; with a source configured, GetXml stops at that
		/// source's licence check, and the whole run stops at the first check and stores no LastRun.
		/// </summary>
		[Fact]
		public void CategoryAgentRunsOnlyLicensed()
		{
			int handlerId = Handlers.GetHandlerIDByName("CategoryAgent");
			HandlersParams urls = new HandlersParams(handlerId, "webServiceUrl");
			string configured = urls.Val;
			CategoryAgent agent = new CategoryAgent();
			Logged log = new Logged();
			agent.LogService = log;
			agent.InitParameters(new NameValueCollection());
			try
			{
				urls.Val = string.Empty;
				urls.Update();
				File.WriteAllText(CategoriesFile, "old");
				Call(agent, "GetXml");
				Assert.Equal("<categories />", File.ReadAllText(CategoriesFile).TrimStart('\uFEFF'));

				urls.Val = CategorySource;
				urls.Update();
				ApplicationException error = Assert.Throws<ApplicationException>(() => Call(agent, "GetXml"));
				Assert.Equal("Error catched in GetXml(): Your product license does not support the AD Categories web application (AD user attributes).", error.Message);
			}
			finally
			{
				urls.Val = configured;
				urls.Update();
			}
			agent.TimerElapsed(null);
			Assert.Equal("True Your product license does not support User Categories Updates.\n", log.Text);
			Assert.Equal(string.Empty, GlobalSettings.Get("CategoryAgent", "LastRun"));
		}

		/// <summary>
		/// An OffsiteAgent run behind its check takes more events than its bulkSize: the count and lowest id, the events
		/// in blocks, each stored through HandleEvent.HandleLog with its referrer and alter-event ids remapped to the new
		/// local ids, and each block's received range, which the collector then deletes.
		/// </summary>
		[Fact]
		public void OffsiteAgentImportsEvents()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_temp_event_log WHERE url LIKE 'http://offsite/%'");
			List<string> offsiteIds = new List<string>();
			foreach (string query in new string[] { "et=0&u=http%3A%2F%2Foffsite%2Fa.aspx&username=CORP%5Calice", "et=0&u=http%3A%2F%2Foffsite%2Fb.aspx&RI=",
				"et=1&u=http%3A%2F%2Foffsite%2Fb.aspx&X=10&Y=20&AlterEvent=" })
				offsiteIds.Add(Store(query + (offsiteIds.Count == 0 ? string.Empty : offsiteIds[offsiteIds.Count - 1])));

			OffsiteAgent agent = new OffsiteAgent();
			Logged log = new Logged();
			agent.LogService = log;
			agent.InitParameters(new NameValueCollection { { "offsiteUrl", Offsite }, { "bulkSize", "2" } });
			Call(agent, "TransferEvents", new XmlDocument());

			Assert.Equal(string.Empty, log.Text);
			DataRowCollection events = Rows("SELECT id, url, referrerId, alterEvent, username, X FROM tab_temp_event_log WHERE url LIKE 'http://offsite/%' ORDER BY id");
			Assert.Equal(3, events.Count);
			Assert.Equal(new object[] { "http://offsite/a.aspx", "CORP\\alice" }, new object[] { events[0]["url"], events[0]["username"] });
			Assert.Equal(events[0]["id"], events[1]["referrerId"]);
			Assert.Equal(new object[] { events[1]["id"], "10" }, new object[] { events[2]["alterEvent"], events[2]["X"] });
			XmlDocument doc = new XmlDocument();
			Call(typeof(OffsiteAgent), "LoadFromUrl", doc, Offsite + "?requestType=count");
			Assert.Equal("0", doc["offsite"]["count"].InnerText);
		}

		/// <summary>
		/// Stores one event in the offsite collector stand-in (a request without requestType) and returns its id there.
		/// </summary>
		static string Store(string query)
		{
			XmlDocument reply = new XmlDocument();
			reply.LoadXml(new WebClient().DownloadString(Offsite + "?" + query));
			return reply["status"].GetAttribute("id");
		}

		/// <summary>
		/// Both handlers, scheduled as the seed schedules them (at the service's start, then every 10 minutes or every
		/// day), stop at their licence checks in the running service's logs and store no LastRun. The service is started
		/// again for it, with OffsiteAgent's seeded instance put back: DiagnosticsTests take that handler for their own.
		/// </summary>
		[Fact]
		public void ImportHandlersStopAtLicenceInService()
		{
			HandlersInstances.Delete(3);
			HandlersInstances.New(3, 0, 600000);
			if (HandlersParams.Get(3, "verbose") == null)
				HandlersParams.New(3, "verbose", "1");
			GlobalSettings.Set("OffsiteAgent", "LastRun", string.Empty);
			string scheduler = Util.GetSchedulingServiceName();
			Assert.True(CardioLog.API.SystemSettings.WinService.StopService(scheduler));
			string[][] handlers = new string[][] {
				new string[] { "CategoryAgent", "Error   : Your product license does not support User Categories Updates." },
				new string[] { "OffsiteAgent", "Error   : Exception: Your product license does not support Remote Usage Data Processing." } };
			foreach (string[] handler in handlers)
				File.Delete(GlobalSettings.Get("Maintenance", "LogFilesPath") + new Handlers(Handlers.GetHandlerIDByName(handler[0])).LogFile);
			Assert.True(CardioLog.API.SystemSettings.WinService.StartService(scheduler));

			foreach (string[] handler in handlers)
			{
				string log = GlobalSettings.Get("Maintenance", "LogFilesPath") + new Handlers(Handlers.GetHandlerIDByName(handler[0])).LogFile;
				for (int i = 0; i < 60 && !(File.Exists(log) && File.ReadAllText(log).Contains(handler[1])); i++)
					Thread.Sleep(500);
				Assert.True(File.Exists(log), log);
				Assert.Contains(handler[1], File.ReadAllText(log));
				Assert.Equal(string.Empty, GlobalSettings.Get(handler[0], "LastRun"));
			}
		}
	}
}
