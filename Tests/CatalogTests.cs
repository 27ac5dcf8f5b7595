/*
 * Integration tests that call the running site's Catalog.asmx services over SOAP and check their
 * effects through the CardioLog.API classes and the Database helpers Rows and Sql. The first test
 * takes folders, controls and rules through create, update, attach, detach, move and delete. It
 * ends by deleting everything it made. The second test reads the type lists and checks how a
 * control with malformed prefs is reported. Rows it removes or adds are put back in finally
 * blocks, so the shared database is left as it was found.
 */
using System;
using System.Data;
using System.Net;
using System.Text;
using System.Xml;
using CardioLog.API;
using Xunit;
using static Tests.Database;

namespace Tests
{
	/// <summary>
	/// The report-control catalogue: DalteRel's Catalog.asmx (SOAP) and the console's Data/Catalog.asmx.
	/// </summary>
	public class CatalogTests
	{
		/// <summary>
		/// Calls a method of an .asmx (namespace tempuri.org) with SOAP 1.1 and returns its result element.
		/// </summary>
		public static XmlElement Soap(string path, string method, params object[] args)
		{
			StringBuilder body = new StringBuilder();
			// args is read in name/value pairs, so it must have an even length or args[i + 1] goes
			// out of range.
			for (int i = 0; i < args.Length; i += 2)
				body.Append("<" + args[i] + ">" + System.Security.SecurityElement.Escape(Convert.ToString(args[i + 1]).ToLowerInvariant() == "true" || Convert.ToString(args[i + 1]).ToLowerInvariant() == "false" ? Convert.ToString(args[i + 1]).ToLowerInvariant() : Convert.ToString(args[i + 1])) + "</" + args[i] + ">");
			string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
				"<" + method + " xmlns=\"http://tempuri.org/\">" + body + "</" + method + "></soap:Body></soap:Envelope>";
			using (WebClient client = new WebClient())
			{
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				client.Headers["SOAPAction"] = "\"http://tempuri.org/" + method + "\"";
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(Encoding.UTF8.GetString(client.UploadData(Site.Root + path, Encoding.UTF8.GetBytes(envelope))));
				// The .asmx wraps a method's return value in an element named after the method
				// plus "Result", in the tempuri.org namespace.
				return (XmlElement)doc.GetElementsByTagName(method + "Result", "http://tempuri.org/")[0];
			}
		}

		static string Field(XmlElement e, string name)
		{
			// The lookup reads a child element in the service namespace and throws if that child
			// is missing.
			return e[name, "http://tempuri.org/"].InnerText;
		}

		[Fact]
		public void CatalogueCreatesUpdatesMovesAndDeletesFoldersControlsAndRules()
		{
			const string asmx = "CardioLogAPI/Catalog.asmx";
			int folder = Convert.ToInt32(Field(Soap(asmx, "CreateDirectory", "title", "Test folder", "order", 3, "parentId", 0, "hide", false), "Id"));
			int other = Convert.ToInt32(Field(Soap(asmx, "CreateDirectory", "title", "Other folder", "order", 4, "parentId", 0, "hide", false), "Id"));
			// prefs are sent URL-encoded. The assertion that follows shows that the service stores
			// and returns them decoded.
			XmlElement control = Soap(asmx, "CreateControl", "parentId", folder, "title", "Test control", "order", 1, "type", "graph", "viewerType", "Chart",
				"description", "d", "prefs", "%3Cprefs%2F%3E", "reportPrefs", "%3Cprefs%2F%3E", "hide", false, "custom", true);
			int controlId = Convert.ToInt32(Field(control, "Id"));
			Assert.Equal("<prefs/>", Field(control, "Prefs"));

			Soap(asmx, "UpdateDirectory", "id", folder, "title", "Renamed folder", "order", 2, "parentId", 0);
			Assert.Equal("Renamed folder", new CatalogDirectory(folder).Name);
			Soap(asmx, "UpdateControl", "id", controlId, "orgParentId", folder, "title", "Renamed control", "order", 7, "parentId", folder, "type", "report",
				"viewerType", "Table", "description", "d2", "prefs", "%3Cprefs%3E%3Cctitle%3Ex%3C%2Fctitle%3E%3C%2Fprefs%3E", "reportPrefs", "", "hide", true);
			CatalogControl stored = new CatalogControl(controlId, folder);
			Assert.Equal(new object[] { "Renamed control", 7, "report", "<prefs><ctitle>x</ctitle></prefs>", true },
				new object[] { stored.Name, stored.Order, stored.Type, stored.Prefs, stored.Hide });

			int r1 = Convert.ToInt32(Field(Soap(asmx, "CreateRule", "parentId", 0, "title", "R1", "order", 0, "type", 0, "eventType", 0, "userLogMethod", 0,
				"entityLogMethod", 0, "entityInfo", "", "prefs", "%3Cprefs%2F%3E", "custom", true), "Id"));
			int r2 = Convert.ToInt32(Field(Soap(asmx, "CreateRule", "parentId", 0, "title", "R2", "order", 0, "type", 0, "eventType", 100, "userLogMethod", 0,
				"entityLogMethod", 0, "entityInfo", "", "prefs", "%3Cprefs%2F%3E", "custom", true), "Id"));
			// The ids are sent as one comma-separated list. With order 5, the assertion below
			// expects r1 at order 5 and r2 at order 6, following the list order.
			Assert.Equal("0", Field(Soap(asmx, "AttachRule", "controlId", controlId, "id", r1 + "," + r2, "order", 5), "ErrorCode"));
			DataRowCollection rules = Catalog.GetControlRules(controlId).Tables[0].Rows;
			Assert.Equal(new[] { r1 + ":5", r2 + ":6" }, new[] { rules[0]["ruleId"] + ":" + rules[0]["order"], rules[1]["ruleId"] + ":" + rules[1]["order"] });
			Assert.Contains("Renamed control", Soap(asmx, "GetControlsByRuleId", "id", r2).InnerXml);
			XmlElement got = Soap(asmx, "GetControl", "id", controlId);
			// The control returned must carry both attached rules.
			Assert.Equal(new object[] { "Renamed control", 2 }, new object[] { Field(got, "Title"), got["Rules", "http://tempuri.org/"].ChildNodes.Count });

			Soap(asmx, "UpdateRule", "id", r2, "title", "R2b", "type", 1, "eventType", 0, "userLogMethod", 1, "entityLogMethod", 1, "entityInfo", "http://x/", "prefs", "%3Cp%2F%3E");
			CatalogRule rule = new CatalogRule(r2);
			Assert.Equal(new object[] { "R2b", 1, 1, "http://x/", "<p/>" }, new object[] { rule.Name, rule.Type, rule.UserLogMethod, rule.EntityInfo, rule.Prefs });
			// Passing the id as a string or as an int sends the same text, because Soap formats
			// every value with Convert.ToString.
			Soap(asmx, "DetachRule", "controlId", controlId.ToString(), "id", r1);
			Assert.Equal(1, Catalog.GetControlRules(controlId).Tables[0].Rows.Count);
			Assert.Equal("0", Field(Soap(asmx, "DeleteRule", "id", r2), "ErrorCode"));
			Assert.Equal(0, Catalog.GetControlRules(controlId).Tables[0].Rows.Count);
			// After r2 is deleted, deleting it a second time is expected to return -1.
			Assert.Equal("-1", Field(Soap(asmx, "DeleteRule", "id", r2), "ErrorCode"));
			// DeleteRules is expected to return -1 for a list that includes r2, which is already
			// gone.
			Assert.Equal("-1", Field(Soap(asmx, "DeleteRules", "id", r1 + "," + r2), "ErrorCode"));

			Soap(asmx, "MoveToDirectory", "ids", controlId.ToString(), "directoryId", other, "orgDirectoryId", folder.ToString(), "order", 9);
			// After the move, the control is read under its new folder with the order it was
			// given.
			Assert.Equal(9, new CatalogControl(controlId, other).Order);
			Assert.Equal("0", Field(Soap(asmx, "DeleteDirectory", "id", other, "deleteInstances", true), "ErrorCode"));
			Assert.Equal("0", Field(Soap(asmx, "DeleteDirectories", "ids", folder.ToString(), "deleteInstances", true), "ErrorCode"));
			string directory = Soap(asmx, "GetDirectory").InnerXml;
			// Only the test's own folders are gone. The built-in "Page Views Table" must still be
			// listed.
			Assert.DoesNotContain("Renamed", directory);
			Assert.Contains("Page Views Table", directory);
		}

		[Fact]
		public void CatalogueListsTypesAndInvalidPrefs()
		{
			const string asmx = "CardioLogAPI/Catalog.asmx";
			Assert.Contains("CPU Usage", Soap(asmx, "GetEventTypes").InnerXml);
			// The catalogue has three rule types.
			Assert.Equal(3, Soap(asmx, "GetRuleTypes").ChildNodes.Count);
			Assert.Contains("Top users", Soap(asmx, "GetSpecialReports").InnerXml);
			// The special reports are saved before the table is emptied and are reinserted in
			// finally, so that other tests still find them.
			DataRowCollection reports = Rows("SELECT specialReportId, description FROM tab_special_reports");
			Sql("DELETE FROM tab_special_reports");
			try
			{
				Assert.Empty(Soap(asmx, "GetSpecialReports").ChildNodes);
			}
			finally
			{
				foreach (DataRow report in reports)
					Sql("INSERT INTO tab_special_reports (specialReportId, description) VALUES (@id, @description)", "@id", report[0], "@description", report[1]);
			}
			// "<prefs>" is never closed, so this control's prefs are not well-formed XML.
			CatalogControl bad = CatalogControl.New("Bad prefs", 0, 1, "graph", "Chart", "", "<prefs>", "<prefs/>", false, true);
			try
			{
				XmlElement invalid = Soap(asmx, "ValidateControls");
				// Exactly one invalid control is expected, so every other control in the catalogue
				// must have well-formed prefs.
				Assert.Equal(1, invalid.ChildNodes.Count);
				Assert.Contains("Bad prefs", invalid.InnerXml);
				// The console's tree lists the malformed control alongside the built-in "Usage"
				// entry.
				XmlElement tree = Soap("CardioLogLite/Data/Catalog.asmx", "Get");
				Assert.Contains("<Title>Usage</Title>", tree.InnerXml);
				Assert.Contains("<Title>Bad prefs</Title>", tree.InnerXml);
			}
			finally
			{
				// The control is deleted with its instances even when an assertion fails.
				Catalog.DeleteControl(bad.Id, true);
			}
		}
	}
}
