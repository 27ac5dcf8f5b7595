/*
 * Exercises the portal tree from the SharePoint adaptor page, through the database load, to the
 * console pages. Helpers build an adaptor page by reflection: they set its private fields and call
 * its private methods as its page load would, then export the tree to a temporary file. LoadTree
 * wraps exported trees under an All root, writes them where OMLoader reads them and loads them.
 * Most tests empty the tree table first, because each load works against what earlier loads left.
 * The static constructor and Adaptor both restore the tests' own configuration before code reads
 * the CardioLog connection string.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using CardioLog.API;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The portal tree: the SP2007Tree adaptor over the SharePoint stand-in, OMAgent's handshake and the tree load
	/// (OMLoader), the console's tree pages and their cache, search and rename, and DalteRel's template import.
	/// </summary>
	public class TreeTests
	{
		/// <summary>
		/// Binding for the reflection helpers: instance members, public or not. Private members
		/// declared on a base class are not found through a derived type.
		/// </summary>
		const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

		static TreeTests()
		{
			// Runs once before any test in this class, so the code under test reads
			// Tests.dll.config.
			OwnConfiguration();
		}

		#region Helpers

		/// <summary>
		/// Puts the tests' own configuration (Tests.dll.config: the CardioLog connection string) back in place of the
		/// web configuration that Mono's Page constructor switches to.
		/// </summary>
		static void OwnConfiguration()
		{
			Type client = typeof(System.Configuration.ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
			// Replaces the configuration manager's private static configuration system with a new
			// client one, so the next read loads the executable's config file again. The type and
			// field names are internal to System.Configuration and must match exactly.
			typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic)
				.SetValue(null, Activator.CreateInstance(client, true));
		}

		/// <summary>
		/// An adaptor page with what Page_Load sets up for the default profile, past its licence check.
		/// </summary>
		static object Adaptor()
		{
			object page = Activator.CreateInstance(Type.GetType("_default, SP2007Tree", true));
			// Runs again after the page is built, because the Page constructor switched the
			// configuration away.
			OwnConfiguration();
			Set(page, "s_configDBCon", Database("SharePoint_Config"));
			Set(page, "s_contentDBCon", Database("{0}"));
			Set(page, "publicUrls", "http://portal.example.com");
			string map = Path.Combine(Site.Repository, "SP2007Tree/web/resources/cTypesMap.xml");
			// Both tables come from the same map and are keyed by each ctype's id: one maps the id
			// to an entity type id, the other to a template.
			Set(page, "hash_ctypesEntities", Util.GetHashtable(map, "//ctype", "id", "entityTypeID"));
			Set(page, "hash_ctypesTemplates", Util.GetHashtable(map, "//ctype", "id", "template"));
			Call(page, "getIncludedWebApps");
			Call(page, "getSiteMap");
			Call(page, "getUserInfo");
			Set(page, "spTemplates", new SharepointTemplates(string.Empty));
			return page;
		}

		/// <summary>
		/// The adaptor's tree of the stand-in portal (output=file).
		/// </summary>
		static string ExportTree()
		{
			object page = Adaptor();
			string file = Path.GetTempFileName();
			// The adaptor writes to the temporary file only because this flag is set; the file is
			// deleted once it has been read.
			Set(page, "outputTreeToFile", true);
			Set(page, "s_outputFilePath", file);
			Call(page, "getNodes");
			string xml = File.ReadAllText(file);
			File.Delete(file);
			return xml;
		}

		/// <summary>
		/// The connection string of another database of the SQL stand-in.
		/// </summary>
		static string Database(string name)
		{
			System.Data.SqlClient.SqlConnectionStringBuilder builder = new System.Data.SqlClient.SqlConnectionStringBuilder(Util.ConnectionString);
			// Only the catalog changes; the server and credentials stay those of the CardioLog
			// connection string.
			builder.InitialCatalog = name;
			return builder.ToString();
		}

		static void Set(object target, string field, object value)
		{
			// GetField returns null for a misspelt or unreachable name, and SetValue on null then
			// throws NullReferenceException.
			target.GetType().GetField(field, Any).SetValue(target, value);
		}

		static object Call(object target, string method, params object[] args)
		{
			try
			{
				// Methods are looked up by name alone, so an overloaded name throws
				// AmbiguousMatchException.
				return target.GetType().GetMethod(method, Any).Invoke(target, args);
			}
			catch (TargetInvocationException ex)
			{
				// Rethrows the method's own exception with its stack trace. Assert.Throws and test
				// failures then show the real exception type rather than
				// TargetInvocationException.
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				// Throw does not return; this line only gives the method a return on that path.
				return null;
			}
		}

		/// <summary>
		/// Writes the tree file as OMAgent's GetXml does (the "All" root holding the portal trees) and loads it.
		/// </summary>
		static OMLoader LoadTree(params string[] portalTrees)
		{
			StringBuilder file = new StringBuilder("<tree><item><url>http://Root/</url><title>All</title><entitytype>5</entitytype><owner>CardioLog</owner><version>1</version><items>");
			foreach (string tree in portalTrees)
				file.Append(tree.Substring(tree.IndexOf("<item>")));
			file.Append("</items></item></tree>");
			// The two settings are joined without a separator, so LogFilesPath must end with one,
			// as the path ResetTree sets does.
			File.WriteAllText(GlobalSettings.Get("Maintenance", "LogFilesPath") + GlobalSettings.Get("OMAgent", "XmlTreeFileName"), file.ToString());
			OMLoader loader = new OMLoader();
			loader.LoadXmlToDB();
			loader.UpdateTree();
			return loader;
		}

		static void ResetTree()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_sharepoint_tree");
			// Set only when empty, so a path that is already configured is kept.
			if (GlobalSettings.Get("Maintenance", "LogFilesPath") == string.Empty)
				GlobalSettings.Set("Maintenance", "LogFilesPath", Path.Combine(Site.Repository, ".run/Logs/"));
		}

		static string Post(string path, string soapAction, string body)
		{
			using (WebClient client = new WebClient())
			{
				client.Encoding = Encoding.UTF8;
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				// SOAP 1.1 takes the action as a quoted URI in this header; the service's
				// namespace is tempuri.org, as the body's xmlns also shows.
				client.Headers["SOAPAction"] = "\"http://tempuri.org/" + soapAction + "\"";
				return client.UploadString(Site.Root + path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
			}
		}

		#endregion

		[Fact]
		public void Adaptor_ExportsThePortalTree()
		{
			XmlDocument tree = new XmlDocument();
			tree.LoadXml(ExportTree());

			// The export's top item is the portal, titled MOSS 2007, and its children are web
			// applications.
			Assert.Equal("MOSS 2007", tree.SelectSingleNode("/item/title").InnerText);
			XmlNode webApp = tree.SelectSingleNode("/item/items/item");
			Assert.Equal("http://portal.example.com", webApp.SelectSingleNode("url").InnerText);
			Assert.Equal("Personal Spaces", webApp.SelectSingleNode("items/item/title").InnerText);
			XmlNode home = webApp.SelectSingleNode("items/item[url='http://portal.example.com/default.aspx']");
			Assert.Equal("Portal Home", home.SelectSingleNode("title").InnerText);
			Assert.Equal("PORTAL\\admin", home.SelectSingleNode("owner").InnerText);
			XmlNode team = home.SelectSingleNode("items/item[url='http://portal.example.com/team/default.aspx']");
			Assert.Equal("Team Site", team.SelectSingleNode("title").InnerText);
			Assert.Equal(EntityType.Site, EntityType.Get(short.Parse(team.SelectSingleNode("entitytype").InnerText)));
			XmlNode lists = team.SelectSingleNode("items/item[title='Lists']");
			XmlNode announcements = lists.SelectSingleNode("items/item[title='Announcements']");
			Assert.Equal("http://portal.example.com/team/Lists/Announcements/AllItems.aspx", announcements.SelectSingleNode("url").InnerText);
			Assert.Equal("List", announcements.SelectSingleNode("template").InnerText);
			Assert.Equal(EntityType.List, EntityType.Get(short.Parse(announcements.SelectSingleNode("entitytype").InnerText)));
			XmlNode item = announcements.SelectSingleNode("items/item");
			Assert.Equal("http://portal.example.com/team/Lists/Announcements/DispForm.aspx?ID=1", item.SelectSingleNode("url").InnerText);
			Assert.Equal("Welcome to the team", item.SelectSingleNode("title").InnerText);
			Assert.Equal("2", item.SelectSingleNode("version").InnerText);
			XmlNode document = lists.SelectSingleNode("items/item[title='Shared Documents']/items/item");
			Assert.Equal("http://portal.example.com/team/Shared Documents/Plan.docx", document.SelectSingleNode("url").InnerText);
			Assert.Equal("http://portal.example.com/team/about.aspx", team.SelectSingleNode("items/item[title='Pages']/items/item/url").InnerText);
			XmlNode hr = webApp.SelectSingleNode("items/item[url='http://portal.example.com/sites/hr/default.aspx']");
			Assert.Equal("Human Resources", hr.SelectSingleNode("title").InnerText);
			Assert.NotNull(hr.SelectSingleNode("items/item/items/item[url='http://portal.example.com/sites/hr/policies.aspx']"));
		}

		[Fact]
		public void Adaptor_AnswersTheHandshake_AndRefusesTheExport()
		{
			// The handshake sends an encrypted number as its key and expects an asterisk-separated
			// reply: an encrypted answer, then the adaptor's name.
			string reply = Site.Get("SP2007Tree/default.aspx?key=" + Uri.EscapeDataString(Crypto.Encrypt("12")));
			string[] parts = reply.Split('*');
			Assert.Equal("MOSS 2007 Adaptor", parts[1]);
			Assert.Equal("84", Crypto.Decrypt(parts[0]));

			// OMAgent's side of the handshake names the adaptor
			CardioLog.Services.SystemServices.OMAgent agent = new CardioLog.Services.SystemServices.OMAgent();
			Assert.Equal("MOSS 2007 Adaptor", Call(agent, "getAdaptorName", Site.Root + "SP2007Tree/default.aspx"));

			// Without a key the page answers with an HTTP error status, which WebClient raises as
			// WebException; the exception's response body still holds the page's message.
			WebException refused = Assert.Throws<WebException>(() => Site.Get("SP2007Tree/default.aspx"));
			string page = new StreamReader(refused.Response.GetResponseStream()).ReadToEnd();
			Assert.Contains("does not support the MOSS 2007 portal adaptor", page);
		}

		[Fact]
		public void Adaptor_VersionSync_LoadsEachVersionOnce()
		{
			// Emptied first, so the counts below cover only this sync.
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_sharepoint_tree_versions");
			Call(Adaptor(), "getVersions");

			// the item's two versions, the document, and the pages about.aspx (WSS_Content) and policies.aspx (WSS_Content_2)
			DataTable versions = Util.ExecuteDataSet(Util.ConnectionString, CommandType.Text,
				"SELECT spid, tp_version, tp_editor FROM tab_sharepoint_tree_versions ORDER BY spid, tp_version").Tables[0];
			Assert.Equal(5, versions.Rows.Count);
			// Rows are ordered by spid and then by version, so these are the first item's two
			// versions in order.
			Assert.Equal("PORTAL\\jane", versions.Rows[0]["tp_editor"]);
			Assert.Equal("PORTAL\\admin", versions.Rows[1]["tp_editor"]);

			// a second sync copies only what changed since the newest version it holds
			Call(Adaptor(), "getVersions");
			// The count stays at five because the second sync found nothing newer to copy.
			Assert.Equal("5", Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT count(*) FROM tab_sharepoint_tree_versions"));
		}

		[Fact]
		public void OMAgent_LoadsThePortalTree()
		{
			ResetTree();
			string export = ExportTree();
			OMLoader loader = LoadTree(export);

			SPManagerBase tree = new SPManagerBase();
			// The root is the All item that LoadTree writes, not the portal's own item.
			Assert.Equal("http://Root/", tree.Root.Url);
			SharePointItem team = tree["http://portal.example.com/team/default.aspx"];
			Assert.Equal("Team Site", team.FriendlyName);
			Assert.Equal(EntityType.Site, team.Type);
			Assert.Equal(EntityType.List, tree["http://portal.example.com/team/Lists/Announcements/AllItems.aspx"].Type);
			Assert.Equal("Portal Home", team.Parent.FriendlyName);
			Assert.Equal("MOSS 2007 > SharePoint - 80 > Portal Home > Team Site", team.DisplayPath(tree.Root));
			// With no lost branches, only the heading is returned.
			Assert.Equal("Lost branches:", loader.CheckTree());

			// a later load keeps the ids, marks what is gone as deleted and notes urls given twice
			XmlDocument smaller = new XmlDocument();
			smaller.LoadXml(export);
			XmlNode hr = smaller.SelectSingleNode("//item[url='http://portal.example.com/sites/hr/default.aspx']");
			hr.ParentNode.RemoveChild(hr);
			// The second tree is the export's top item, cut before its <items> and closed:
			// <item><url>…</url>…<items>… becomes <item><url>…</url>…</item>. Its url repeats the
			// first tree's top item, which GetDupUrls reports.
			loader = LoadTree(smaller.OuterXml, export.Substring(0, export.IndexOf("<items>")) + "</item>");
			SPManagerBase reloaded = new SPManagerBase();
			Assert.Equal(team.Id, reloaded["http://portal.example.com/team/default.aspx"].Id);
			Assert.True(reloaded["http://portal.example.com/sites/hr/default.aspx"].IsDeleted);
			Assert.Contains("http://moss2007", loader.GetDupUrls());

			loader.SendInventoryEvents();
			Assert.NotEqual("0", Util.ExecuteScalar(Util.ConnectionString, CommandType.Text,
				"SELECT count(*) FROM tab_sharepoint_tree_inventory WHERE entityType = 4"));

			// events about a url the tree did not hold are linked once it does
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_event_log (id, timestamp, eventtype, url, splocation) VALUES (-8, getdate(), 0, @url, @url)",
				Util.Param("@url", "http://portal.example.com/team/about.aspx"));
			string message;
			EventLog.FixLostEvents(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), out message);
			// Compared without regard to case, because the GUID's text from the database and from
			// Guid.ToString can differ in case.
			Assert.Equal(reloaded["http://portal.example.com/team/about.aspx"].Id.ToString(),
				Util.ExecuteScalar(Util.ConnectionString, CommandType.Text, "SELECT entityId FROM tab_event_log WHERE id = -8"), StringComparer.OrdinalIgnoreCase);
			// Deleted here so that later steps and other tests do not see the row.
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_event_log WHERE id = -8");

			// an adaptor's error in the file stops the load
			File.WriteAllText(GlobalSettings.Get("Maintenance", "LogFilesPath") + GlobalSettings.Get("OMAgent", "XmlTreeFileName"),
				"<tree><item><url>http://Root/</url><items><error>MOSS 2007 Adaptor has returned an empty portal tree.</error></items></item></tree>");
			// An <error> element in place of items makes LoadXmlToDB throw ApplicationException.
			Assert.Throws<ApplicationException>(() => new OMLoader().LoadXmlToDB());
		}

		[Fact]
		public void TreePages_RenderTheLoadedTree_AndTreeWSInvalidateClearsTheCache()
		{
			ResetTree();
			LoadTree(ExportTree());
			SPManagerBase tree = new SPManagerBase();
			Guid team = tree["http://portal.example.com/team/default.aspx"].Id;
			// Sorted by name, Lists comes before Pages. Index 0 is therefore the Lists folder and
			// index 1 the Pages folder, as the asserts below rely on.
			SharePointItem[] teamChildren = tree["http://portal.example.com/team/default.aspx"].ChildrenByField(new NameComparer());

			Assert.Contains("All", Site.Get("CardioLogLite/Tree/TreeViewer.aspx"));
			string chooser = Site.Get("CardioLogLite/Tree/treesChooser.aspx");
			Assert.Contains("oid='" + tree.Root.Id + "'", chooser);
			// the page's script and images are there, and blank.gif that the branches' icons fall back to
			foreach (Match src in Regex.Matches(chooser + "src='/CardioLogLite/images/tree/blank.gif'", "src=['\"]([^'\"]+)"))
				Site.Get(new Uri(new Uri(Site.Root + "CardioLogLite/Tree/"), src.Groups[1].Value).AbsolutePath.Substring(1));
			string branch = Site.Get("CardioLogLite/Tree/TreeWF.aspx?action=get&treeType=0&id=" + team);
			// Lists holds two children, Announcements and Shared Documents.
			Assert.Contains("Lists &#8206(2)", branch);
			Assert.Contains("name='about.aspx'", Site.Get("CardioLogLite/Tree/TreeWF.aspx?action=get&treeType=0&id=" + teamChildren[1].Id));
			// a leaf is named after the item, not its template
			Assert.Contains("name='Welcome to the team'", Site.Get("CardioLogLite/Tree/TreeWF.aspx?action=get&treeType=0&id=" +
				tree["http://portal.example.com/team/Lists/Announcements/AllItems.aspx"].Id));
			// TreeData shows the lists as lists
			Assert.Contains("<BASETYPE>List</BASETYPE>", Site.Get("CardioLogLite/Tree/TreeData.aspx?treeType=4&id=" + teamChildren[0].Id));

			string cache = Path.Combine(Site.Repository, ".run/TreeCache");
			// Rendering the branches above filled the tree cache folder.
			Assert.NotEmpty(Directory.GetFiles(cache));
			Assert.True(new TreeWS(Site.Root + "CardioLogLite/Tree/TreeWS.asmx").Invalidate());
			Assert.Empty(Directory.GetFiles(cache));

			// the cache is used until it is invalidated, also after a tree update
			Site.Get("CardioLogLite/Tree/TreeWF.aspx?action=get&treeType=0&id=" + team);
			teamChildren[0].Rename("Team lists");
			new OMLoader().UpdateTree();
			// The rename is stored and the tree updated, but the page still serves the cached
			// branch.
			Assert.DoesNotContain("Team lists", Site.Get("CardioLogLite/Tree/TreeWF.aspx?action=get&treeType=0&id=" + team));
			// TreeWF's clear empties the cache too
			Assert.Contains("<file>", Site.Get("CardioLogLite/Tree/TreeWF.aspx?action=clear"));
			Assert.Empty(Directory.GetFiles(cache));
			Assert.Contains("Team lists", Site.Get("CardioLogLite/Tree/TreeWF.aspx?action=get&treeType=0&id=" + team));

			// the root's name is shown as text
			tree.Root.Rename("Sales & Marketing");
			new OMLoader().UpdateTree();
			// The ampersand comes back escaped as &amp; in both pages.
			Assert.Contains("Sales &amp; Marketing", Site.Get("CardioLogLite/Tree/TreeViewer.aspx"));
			Assert.Contains("Sales &amp; Marketing", Site.Get("CardioLogLite/Tree/treesChooser.aspx"));
		}

		[Fact]
		public void Tree_SearchAndRename()
		{
			ResetTree();
			LoadTree(ExportTree());
			SPManagerBase tree = new SPManagerBase();

			// With the second argument false, TEAM matches inside names: it finds Team Site and
			// the item Welcome to the team. With true, as below, only the whole name matches,
			// ignoring case.
			ArrayList found = tree.Search("TEAM", false, "friendlyname", true, false);
			Assert.Contains(tree["http://portal.example.com/team/default.aspx"], found.ToArray());
			Assert.Contains(tree["http://portal.example.com/team/Lists/Announcements/DispForm.aspx?ID=1"], found.ToArray());
			Assert.Single(tree.Search("team site", true, "friendlyname", true, false));
			Assert.Single(tree.Search("http://portal.example.com/team/about.aspx", true, "url", true, false));

			// TreeData renames an item only where the tree allows its update
			Guid team = tree["http://portal.example.com/team/default.aspx"].Id;
			// Gives the tree named alice a permission row on the team site; while that row exists,
			// the rename below is refused.
			VirtualTreePermissions.New("alice", string.Empty, team, true, false, false, false, false, false);
			string refused = Site.Get("CardioLogLite/Tree/TreeData.aspx?action=rename&treeType=0&userName=alice&id=" + team + "&name=Theirs");
			// The permission row is deleted before the asserts, so a failing assert does not leave
			// it behind for other tests.
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_vt_permissions WHERE treeName = 'alice'");
			Assert.Contains("You are not authorized", refused);
			Assert.Equal("Team Site", new SPManagerBase()["http://portal.example.com/team/default.aspx"].FriendlyName);

			tree["http://portal.example.com/team/default.aspx"].Rename("Our Team");
			SPManagerBase reloaded = new SPManagerBase();
			Assert.Equal("Our Team", reloaded["http://portal.example.com/team/default.aspx"].FriendlyName);
			Assert.Single(reloaded.Search("our team", true, "friendlyname", true, false));
			Assert.Empty(reloaded.Search("team site", true, "friendlyname", true, false));

			// the name outlives a new load, and deleted items are found only when asked for
			LoadTree(ExportTree(), "<item><url>http://gone.example.com</url><title>Gone</title><entitytype>5</entitytype></item>");
			LoadTree(ExportTree());
			reloaded = new SPManagerBase();
			Assert.Equal("Our Team", reloaded["http://portal.example.com/team/default.aspx"].FriendlyName);
			Assert.Empty(reloaded.Search("gone", false, "friendlyname", true, false));
			// The last argument includes deleted items in the search.
			Assert.Single(reloaded.Search("gone", false, "friendlyname", true, true));
		}

		[Fact]
		public void Settings_LoadSharePointTemplates()
		{
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_sharepoint_templates");
			string template = "<sharepointtemplate><language>1033</language><configuration>0</configuration><template>1</template><name>{0}</name></sharepointtemplate>";
			// Both templates share language 1033, template 1 and configuration 0, so the second
			// load replaces the first one's name.
			foreach (string name in new string[] { "Team Site", "Team Site (2007)" })
				Assert.Contains("OK", Post("CardioLogAPI/Settings.asmx", "LoadSharePointTemplates",
					"<LoadSharePointTemplates xmlns=\"http://tempuri.org/\"><xml><templates xmlns=\"\">" + string.Format(template, name) + "</templates></xml></LoadSharePointTemplates>"));

			Assert.Equal("Team Site (2007)", new SharepointTemplates(1, 0, 1033).Name);
			// The key joins the language, template and configuration values sent above: 1033_1_0.
			Assert.Equal("Team Site (2007)", new SharepointTemplates(string.Empty).Templates["1033_1_0"]);

			// the adaptor names the webs after the stored template
			Assert.Contains("<template>Team Site (2007)</template>", ExportTree());
		}
	}
}
