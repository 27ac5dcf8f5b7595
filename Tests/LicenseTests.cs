/*
 * Exercises the console's licensing paths in two ways. Some tests go over HTTP through Send,
 * Postback and Site.Get. Others go inside the running site through InSite, which writes a probe
 * page whose script block holds ProbeHelpers, so test code can build a LicenseExpired page and
 * drive its non-public fields and methods by reflection. The tests share state with the site: the
 * registration code, GlobalSettings values, tab_event_log and files under Site.Repository. Where a
 * test points a setting elsewhere, it puts it back in a finally block. SeedEvents empties
 * tab_event_log before inserting, so the quota tests count only the rows they seeded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using CardioLog.API;
using CardioLog.API.ProductLicense;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The console's licence, registration, quota and update pages; DalteRel's PageViewsQuota.asmx; the ProductLicense library.
	/// </summary>
	public class LicenseTests
	{
		/// <summary>
		/// Eight groups of four characters joined by dashes. ActivationFormShowsStoredCodeInGroups
		/// expects each group in its own pair of boxes, and the online activation test expects the
		/// full form to be sent on while its first two groups alone are refused.
		/// </summary>
		const string Code = "AB12-CD34-EF56-GH78-IJ90-KL12-MN34-OP56";

		#region Helpers

		/// <summary>
		/// Sends a request to the site without following redirects; returns the status, the Location header and the body.
		/// </summary>
		static string[] Send(string path, string referer = null, string contentType = null, byte[] body = null)
		{
			// Paths are appended to Site.Root as given, so every caller passes them without a
			// leading slash.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site.Root + path);
			// Redirects are returned instead of followed, which lets tests assert a 302 status and
			// its Location header.
			request.AllowAutoRedirect = false;
			if (referer != null)
				request.Referer = referer;
			// A body turns the request into a POST with the given content type; without one it
			// stays a GET and contentType is ignored.
			if (body != null)
			{
				request.Method = "POST";
				request.ContentType = contentType;
				using (Stream stream = request.GetRequestStream())
					stream.Write(body, 0, body.Length);
			}
			HttpWebResponse response;
			// HttpWebRequest throws WebException for error statuses. The filter takes the response
			// the exception carries, so error pages come back like any other page, while failures
			// with no response, such as a refused connection, still throw.
			try { response = (HttpWebResponse)request.GetResponse(); }
			catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
			using (response)
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				return new string[] { ((int)response.StatusCode).ToString(), response.Headers["Location"], reader.ReadToEnd() };
		}

		/// <summary>
		/// The page's hidden ASP.NET fields (view state, ...) with the given fields, as a url-encoded postback body.
		/// </summary>
		static byte[] Postback(string page, params string[] fields)
		{
			StringBuilder body = new StringBuilder();
			// Picks inputs whose name starts with two underscores and comes before value in the
			// tag, as ASP.NET renders its hidden state fields. Each value is HTML-decoded from the
			// markup and then percent-encoded for the body.
			foreach (Match m in Regex.Matches(page, "name=\"(__\\w+)\"[^>]*value=\"([^\"]*)\""))
				body.Append(m.Groups[1].Value + "=" + Uri.EscapeDataString(WebUtility.HtmlDecode(m.Groups[2].Value)) + "&");
			// The fields are read as name, value pairs, so Postback(page, "chkNoUpdates", "on")
			// appends "chkNoUpdates=on&". An odd count makes fields[i + 1] throw
			// IndexOutOfRangeException.
			for (int i = 0; i < fields.Length; i += 2)
				body.Append(fields[i] + "=" + Uri.EscapeDataString(fields[i + 1]) + "&");
			// The body keeps its trailing ampersand and is sent as UTF-8 bytes.
			return Encoding.UTF8.GetBytes(body.ToString());
		}

		/// <summary>
		/// Runs the code inside the console's site, through a page the test writes into its root for the call (a page class
		/// made outside the site would take over this process's configuration), and returns what it wrote. The code has
		/// NewPage() (a LicenseExpired with a new control in each control field), Box(page, n) (its TxtACn), Field(page, name)
		/// and Call(page, method, args).
		/// </summary>
		static string InSite(string code)
		{
			// The directives import the namespaces that ProbeHelpers and the test code use. The
			// helpers become page members inside the server script block, and the code runs in a
			// render block, so whatever it passes to Response.Write is what InSite returns.
			return Site.InSite("CardioLog", "CardioLogLite", "<%@ Page Language=\"C#\" %><%@ Import Namespace=\"System.Reflection\" %><%@ Import Namespace=\"System.Web.UI.WebControls\" %>" +
				"<script runat=\"server\">" + ProbeHelpers + "</script><% " + code + " %>", string.Empty);
		}

		/// <summary>
		/// NewPage creates the page object outside any request, so none of its controls exist;
		/// filling each non-public instance field whose type derives from WebControl with a new
		/// instance lets the page's methods set and read them. Field, Box and Call look members up
		/// by exact name, so a misspelt name fails with a null reference. An exception thrown by
		/// the called method arrives wrapped in TargetInvocationException.
		/// </summary>
		const string ProbeHelpers = @"
			const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic;
			LicenseExpired NewPage() {
				LicenseExpired page = new LicenseExpired();
				foreach (FieldInfo field in typeof(LicenseExpired).GetFields(Members))
					if (typeof(WebControl).IsAssignableFrom(field.FieldType)) field.SetValue(page, Activator.CreateInstance(field.FieldType));
				return page;
			}
			object Field(LicenseExpired page, string name) { return typeof(LicenseExpired).GetField(name, Members).GetValue(page); }
			TextBox Box(LicenseExpired page, int n) { return (TextBox)Field(page, ""TxtAC"" + n); }
			void Call(LicenseExpired page, string method, params object[] args) { typeof(LicenseExpired).GetMethod(method, Members).Invoke(page, args); }";

		#endregion

		#region Activation

		[Fact]
		public void LicenceActivation()
		{
			// Requested on its own, the page shows the expired-licence notice without rendering
			// the TxtAC1 code box.
			string page = Site.Get("CardioLogLite/LicenseExpired.aspx");
			Assert.Contains("<title>CardioLog Lite - Invalid License</title>", page);
			Assert.Contains("Your CardioLog Lite license has expired or is not valid.", page);
			Assert.DoesNotContain("TxtAC1", page);
		}

		[Fact]
		public void ActivationFormShowsStoredCodeInGroups()
		{
			// populateCodeBoxes fills boxes 1 to 8 and 11 to 18 from the stored code. Each pair n
			// and n + 10 is written together followed by a semicolon, so the first group of Code
			// gives "AB12AB12;".
			const string show = "LicenseExpired p = NewPage(); Call(p, \"populateCodeBoxes\"); for (int i = 1; i <= 8; i++) Response.Write(Box(p, i).Text + Box(p, i + 10).Text + \";\");";
			Registration.SetRegistrationCode(Code);
			Assert.Equal("AB12AB12;CD34CD34;EF56EF56;GH78GH78;IJ90IJ90;KL12KL12;MN34MN34;OP56OP56;", InSite(show));
			// A stored value that is not in the grouped form leaves all sixteen boxes empty,
			// giving eight bare semicolons.
			Registration.SetRegistrationCode("not a code");
			Assert.Equal(";;;;;;;;", InSite(show));
		}

		[Fact]
		public void ManualActivationIsRefused()
		{
			// Starting from no code and with updates switched on shows both that the refused
			// activation stores nothing and that it still writes CheckUpdates.
			Registration.SetRegistrationCode(string.Empty);
			GlobalSettings.Set("CardioLog", "CheckUpdates", "1");
			// Box 101 takes the activation code and box 102 the manual code. ValidateRegCode is
			// called as an event handler with a null sender, and the label text and Toggle are
			// written separated by a bar.
			string answer = InSite(@"LicenseExpired p = NewPage(); ((RadioButton)Field(p, ""RbManual"")).Checked = true;
				Box(p, 101).Text = """ + Code + @"""; Box(p, 102).Text = ""QQQQ-QQQQ-QQQQ-QQQQ-QQQQ-QQQQ-QQQQ-QQQQ"";
				Call(p, ""ValidateRegCode"", null, EventArgs.Empty); Response.Write(((Label)Field(p, ""LblError"")).Text + ""|"" + p.Toggle);");

			// Besides the error text, Toggle is set so that the manual section is shown again.
			Assert.StartsWith("Invalid activation and/or manual code. Contact <a", answer);
			Assert.EndsWith(">Dordalio Support</a> for assistance.|showManual();", answer);
			Assert.Equal(string.Empty, Registration.GetRegistrationCode());
			// CheckUpdates ends at "0" here, where the fresh page's CbGetUpdates stays unchecked,
			// and at "1" in the online test, where it is checked.
			Assert.Equal("0", GlobalSettings.Get("CardioLog", "CheckUpdates"));
		}

		[Fact]
		public void OnlineActivationAsksVendorForWellFormedCodeOnly()
		{
			// The {0} placeholder is filled with string.Replace, so each call can put a different
			// code into box 100.
			const string activate = @"LicenseExpired p = NewPage(); ((RadioButton)Field(p, ""RbOnline"")).Checked = true; ((CheckBox)Field(p, ""CbGetUpdates"")).Checked = true;
				Box(p, 100).Text = ""{0}""; Call(p, ""ValidateRegCode"", null, EventArgs.Empty); Response.Write(p.ValidateRegCodeHTML + ""|"" + ((Label)Field(p, ""LblError"")).Text);";
			// A well-formed code produces a hidden iframe whose address is the configured
			// ValidateRegCodeUrl with "&r=" and the code appended, and it leaves the error label
			// empty.
			Assert.Equal("<iframe style='display:none' src='" + GlobalSettings.Get("License", "ValidateRegCodeUrl") + "&r=" + Code + "'></iframe>|", InSite(activate.Replace("{0}", Code)));
			// The first two groups alone give no iframe and put the invalid-code message in the
			// label.
			Assert.StartsWith("|Invalid activation code. Contact", InSite(activate.Replace("{0}", "AB12-CD34")));
			Assert.Equal("1", GlobalSettings.Get("CardioLog", "CheckUpdates"));
		}

		[Fact]
		public void ActivationCallbackRefusesWrongRefererAndFailedStatus()
		{
			Registration.SetRegistrationCode(string.Empty);
			// A request with status=1 but a referer on another host still gets the cannot-validate
			// script, which writes into the top frame's LblError and hides its status element.
			string page = Send("CardioLogLite/ValidateRegCode.aspx?status=1&r=" + Code, "http://127.0.0.1:9/elsewhere/")[2];
			Assert.Contains("top.document.all['LblError'].innerHTML = 'Cannot validate the activation code.';top.document.all['status'].style.display='none'", page);

			string url = GlobalSettings.Get("License", "ValidateRegCodeUrl");
			// The next request's referer is built from this setting, so the setting is pointed at
			// a known address and the real one is restored in finally.
			GlobalSettings.Set("License", "ValidateRegCodeUrl", "http://www.vendor.example/validate.asp?p=CardioLogLite");
			try
			{
				// With the referer matching the configured address and status=0, the page answers
				// with the invalid-code script.
				page = Send("CardioLogLite/ValidateRegCode.aspx?status=0&r=" + Code, "http://www.vendor.example/validate.asp?p=CardioLogLite&r=" + Code)[2];
				Assert.Contains("top.document.all['LblError'].innerHTML = 'Invalid activation code. Contact <a target=\"_blank\"", page);
			}
			finally
			{
				GlobalSettings.Set("License", "ValidateRegCodeUrl", url);
			}
			// Neither callback stored a code.
			Assert.Equal(string.Empty, Registration.GetRegistrationCode());
		}

		#endregion

		#region Licence information

		[Fact]
		public void LicenceInformationAndLicenceFileInstall()
		{
			string page = Site.Get("CardioLogLite/Management/ProductLicense/default.aspx");
			// Both licence details show as unavailable, and no Bundles section is rendered.
			Assert.Equal(2, Regex.Matches(page, "<font color='red'>Unavailable</font>").Count);
			Assert.DoesNotContain("Bundles", page);

			// The multipart body is built by hand; a random boundary cannot collide with the part
			// contents.
			string boundary = "----lic" + Guid.NewGuid().ToString("N");
			StringBuilder body = new StringBuilder();
			// Each hidden ASP.NET field becomes a form-data part with its decoded value, as in
			// Postback but without percent-encoding.
			foreach (Match m in Regex.Matches(page, "name=\"(__\\w+)\"[^>]*value=\"([^\"]*)\""))
				body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + m.Groups[1].Value + "\"\r\n\r\n" + WebUtility.HtmlDecode(m.Groups[2].Value) + "\r\n");
			body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"BtnInstall\"\r\n\r\nInstall\r\n");
			// The FU file part carries the text LICENCE under the file name CardioLog.lic, and the
			// closing boundary ends with two dashes.
			body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"FU\"; filename=\"CardioLog.lic\"\r\nContent-Type: application/octet-stream\r\n\r\nLICENCE\r\n");
			body.Append("--" + boundary + "--\r\n");
			page = Send("CardioLogLite/Management/ProductLicense/default.aspx", null, "multipart/form-data; boundary=" + boundary, Encoding.UTF8.GetBytes(body.ToString()))[2];
			// The page reports the refusal and shows no success message.
			Assert.Contains("ERROR: The licence file was refused by the licensing runtime.", page);
			Assert.DoesNotContain("License installed successfuly.", page);
			// stored in the install's Setup Files\LicenseKeys\ before the runtime refused it
			string stored = Path.Combine(Site.Repository, "CardioLog", "Setup Files", "LicenseKeys", "CardioLog.lic");
			// The uploaded file stays in LicenseKeys with its content; deleting it keeps later
			// runs from finding it.
			Assert.Equal("LICENCE", File.ReadAllText(stored));
			File.Delete(stored);

			// Without a query the permissions page answers Success; with redir=1 it redirects to
			// the console's index with runonce=1.
			Assert.Equal("Success", Site.Get("CardioLogLite/Management/ProductLicense/LicenseConfigurePermissions.aspx").Trim());
			string[] redirect = Send("CardioLogLite/Management/ProductLicense/LicenseConfigurePermissions.aspx?redir=1");
			Assert.Equal("302", redirect[0]);
			Assert.EndsWith("/CardioLogLite/index.aspx?runonce=1", redirect[1]);
		}

		[Fact]
		public void EveryLicenceCheckFails()
		{
			// Every public static bool on ProductFeatures must be false. The property name is
			// passed as the assertion message, so a failure names the feature.
			foreach (PropertyInfo feature in typeof(ProductFeatures).GetProperties(BindingFlags.Public | BindingFlags.Static))
				if (feature.PropertyType == typeof(bool))
					Assert.False((bool)feature.GetValue(null), feature.Name);
			Assert.Equal(0, ProductFeatures.PageViewsQuota);

			// A new LicenseInfo has an empty edition and no features, bundles or reports, so their
			// three counts sum to zero.
			LicenseInfo info = new LicenseInfo();
			Assert.Equal(string.Empty, info.ProductEdition);
			Assert.Equal(0, info.ValidFeatures.Count + info.ValidBundles.Count + info.ValidReports.Count);
			Assert.Equal(LicenseInfo.CardioLogProductEdition.None, Edition.GetProductEdition());
			// Even a code checked against itself is not a valid manual code.
			Assert.False(Registration.IsValidManualCode(Code, Code));
			Assert.Null(Registration.AdminCode);
			// Installing a licence and creating an activation code both throw
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => SLPLicense.InstallLicense("/dev/null"));
			Assert.Throws<InvalidOperationException>(() => Registration.NewActivationCode());
		}

		#endregion

		#region Quota

		[Fact]
		public void PageViewsQuotaAlert()
		{
			// Built the same way the page words it: the current culture's full month name, the
			// year and a closing period.
			string month = DateTime.Now.ToString("MMMM") + " " + DateTime.Now.Year + ".";
			// mode=alert reports the usage percentage and the quota given in the query; mode=error
			// below takes only the quota.
			string alert = Site.Get("CardioLogLite/LicensePageViewsLimitAlert.aspx?mode=alert&usage=85&quota=1000");
			Assert.Contains("<title>Alert</title>", alert);
			Assert.Contains("alertBig.gif", alert);
			Assert.Contains("High Page Views Usage: 85%", alert);
			Assert.Contains("You have reached 85% of your page views quota (1000) for " + month, alert);

			string error = Site.Get("CardioLogLite/LicensePageViewsLimitAlert.aspx?mode=error&quota=1000");
			Assert.Contains("<title>Error</title>", error);
			Assert.Contains("errorBig.gif", error);
			Assert.Contains("Page Views Limit Exceeded", error);
			Assert.Contains("You have exceeded your license limit of 1000 page views per month for " + month + "<br/>Usage events", error);
		}

		/// <summary>
		/// Empties tab_event_log and adds page views (type 0 with a location) this month, and events that are no page views of this month.
		/// </summary>
		static void SeedEvents(int pageViewsThisMonth)
		{
			// The table is emptied first, so the counts depend only on the rows added here.
			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_event_log");
			// The lambda captures id and increments it on each insert, so the rows get ids 1, 2, 3
			// and onward in insertion order.
			int id = 1;
			Action<DateTime, int, string> add = (time, type, location) => Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text,
				"INSERT INTO tab_event_log (id, timestamp, eventtype, splocation) VALUES (@id, @timestamp, @eventtype, @splocation)",
				Util.Param("@id", id++), Util.Param("@timestamp", time), Util.Param("@eventtype", type), Util.Param("@splocation", location));
			// Page views go back one second each from now. SeedEvents(3) adds ids 1 to 3 this way
			// and ids 4 to 6 for the three events below, and the tests expect only the first three
			// to be counted.
			for (int i = 0; i < pageViewsThisMonth; i++)
				add(DateTime.Now.AddSeconds(-i), 0, "http://portal/page" + i + ".aspx");
			// Type 3 is not a page view.
			add(DateTime.Now, 3, "http://portal/page.aspx");
			// A page view with an empty location.
			add(DateTime.Now, 0, string.Empty);
			// A page view four months back, outside this month.
			add(DateTime.Now.AddMonths(-4), 0, "http://portal/old.aspx");
		}

		[Fact]
		public void PageViewsQuotaWebService()
		{
			SeedEvents(3);
			// The probe page is written into the API application's folder and requested through
			// that application's address, so the two cache entries are removed there. The file is
			// deleted even when the request fails.
			string probe = Path.Combine(Site.Repository, "DalteRel", "web", "clearquota.aspx");
			File.WriteAllText(probe, "<%@ Page Language=\"C#\" %><% Cache.Remove(\"PageViewsByMonth\"); Cache.Remove(\"DateNow\"); %>");
			try { Site.Get("CardioLogAPI/clearquota.aspx"); }
			finally { File.Delete(probe); }

			// Each method gets an empty form POST, and the text of the first element in the XML
			// answer is returned; for example, "3" comes from an int element holding 3.
			Func<string, string> call = method => Regex.Match(Send("CardioLogAPI/PageViewsQuota.asmx/" + method, null, "application/x-www-form-urlencoded", new byte[0])[2], ">([^<]*)</").Groups[1].Value;
			// Three seeded page views this month, against a quota of zero.
			Assert.Equal("3", call("GetPageViewsThisMonth"));
			Assert.Equal("0", call("GetQuota"));
			// With a zero quota and page views this month, both exceeded checks answer true. With
			// no page views the class answers false, as the next test shows.
			Assert.Equal("true", call("IsQuotaExceededThisMonth"));
			Assert.Equal("true", call("IsQuotaExceededIn30PercentThisMonth"));
		}

		[Fact]
		public void PageViewsQuotaCountsThisMonthAgainstQuota()
		{
			SeedEvents(2);
			DateTime now = DateTime.Now;
			// The range runs from the start of the month to now, and PageViewsByMonth is keyed by
			// year and month as yyyyMM.
			PageViewsQuota quota = new PageViewsQuota(DateUtil.GetMonthFloor(now), now);
			Assert.Equal(2, (int)quota.PageViewsByMonth[now.ToString("yyyyMM")]);
			// QueryDate holds today's date as yyyyMMdd in encrypted form.
			Assert.Equal(now.ToString("yyyyMMdd"), Crypto.Decrypt(quota.QueryDate));
			Assert.Equal(0, quota.GetQuota());
			Assert.True(quota.IsQuotaExceededThisMonth());
			Assert.True(quota.IsQuotaAlmostExceededThisMonth());
			// With a zero quota the percentage is 0 rather than a division error.
			Assert.Equal(0, quota.PageViewsThisMonthPercentage);

			Util.ExecuteNonQuery(Util.ConnectionString, CommandType.Text, "DELETE FROM tab_event_log");
			quota = new PageViewsQuota(DateUtil.GetMonthFloor(now), now);
			// The month's entry is still present, holding 0, after the table is emptied; a missing
			// entry would make the unboxing cast throw.
			Assert.Equal(0, (int)quota.PageViewsByMonth[now.ToString("yyyyMM")]);
			Assert.False(quota.IsQuotaExceededThisMonth());
			Assert.False(quota.IsQuotaAlmostExceededThisMonth());
		}

		#endregion

		#region Updates

		[Fact]
		public void ProductUpdateCheck()
		{
			// c=1 gives the update page and c=0 the no-connection page. v and uv are the installed
			// and available versions shown, p32 and p64 are the package links whose file names
			// become the link texts, and r=1 marks the update as required.
			string query = "CardioLogLite/InstallUpdates.aspx?c=1&e=CardioLog%20Lite&v=2.0.0.0&uv=2.1.0.0&p32=http://dl.example/u/CardioLogLite_x86.msi&p64=http://dl.example/u/CardioLogLite_x64.msi&r=0";
			string page = Site.Get(query);
			Assert.Contains("A New Product Version is Available", page);
			Assert.Contains("Installed: CardioLog Lite 2.0.0.0", page);
			Assert.Contains("Available: CardioLog Lite 2.1.0.0", page);
			Assert.Contains(">CardioLogLite_x86.msi</a>", page);
			Assert.Contains(">CardioLogLite_x64.msi</a>", page);
			Assert.Contains("href=\"http://127.0.0.1:9/updates/updates.asp?e=CardioLog Lite\"", page);
			Assert.DoesNotContain("This update is required.", page);

			// Posting the page's own state with chkNoUpdates on redirects to index.aspx and
			// switches CheckUpdates off.
			GlobalSettings.Set("CardioLog", "CheckUpdates", "1");
			string[] posted = Send(query, null, "application/x-www-form-urlencoded", Postback(page, "chkNoUpdates", "on"));
			Assert.Equal("302", posted[0]);
			Assert.EndsWith("index.aspx", posted[1]);
			Assert.Equal("0", GlobalSettings.Get("CardioLog", "CheckUpdates"));

			// A required update renders no save button.
			page = Site.Get(query.Replace("r=0", "r=1"));
			Assert.Contains("This update is required.", page);
			Assert.DoesNotContain("id=\"btnSave\"", page);
			Assert.Contains("Unable to Connect to the Internet", Site.Get("CardioLogLite/InstallUpdates.aspx?c=0"));

			// From a foreign referer, CheckUpdates.aspx answers with an empty script block.
			page = Send("CardioLogLite/CheckUpdates.aspx?c=0", "http://127.0.0.1:9/elsewhere/")[2];
			Assert.Contains("<script type=\"text/javascript\"></script>", page);

			// the vendor's answer, from its update page, sends its session to the updates page and stays that session's
			string updatePath = GlobalSettings.Get("CardioLog", "ProductUpdatePath");
			// The next request's referer is built from this setting, so ProductUpdatePath is
			// pointed at a known address and restored in finally.
			GlobalSettings.Set("CardioLog", "ProductUpdatePath", "http://www.vendor.example/updates/checkupdates.asp");
			try
			{
				// lv, lr and la give the latest version and its packages; ev, er and ea give a
				// second version and its packages. Without a required flag, the redirect offers
				// 2.2 with l32 and l64 and r=0.
				page = Send("CardioLogLite/CheckUpdates.aspx?lv=2.2&lr=l32&la=l64&ev=1.0&er=e32&ea=e64&c=1", "http://www.vendor.example/updates/checkupdates.asp?rid=1")[2];
				Assert.Contains("InstallUpdates.aspx?c=1&e=CardioLog Lite&v=2.0.0.0&uv=2.2&p32=l32&p64=l64&r=0", page);
				// Both uv and p32 show as absent from the console's cache.
				Assert.Equal("--", Site.CacheProbe("CardioLog", "CardioLogLite", string.Empty, "uv,p32"));
			}
			finally
			{
				GlobalSettings.Set("CardioLog", "ProductUpdatePath", updatePath);
			}
		}

		[Fact]
		public void ProductUpdatesRequireErrorFixAndOfferLatest()
		{
			// The arguments are the latest version with its two packages, a second version with
			// its packages, and a flag set to "1".
			ProductUpdates updates = new ProductUpdates("2.2", "l32", "l64", "2.1", "e32", "e64", "1");
			// Installed 2.0 is below 2.1, so the update is required and alerted, and it offers 2.1
			// with e32 and e64.
			updates.CheckAvailableUpdates("CardioLog Lite", "2.0");
			Assert.True(updates.IsUpdateAvailable && updates.IsRequired && updates.Alert);
			Assert.Equal("2.1|e32|e64", updates.LatestVersion + "|" + updates.UpgradePathx32 + "|" + updates.UpgradePathx64);

			updates = new ProductUpdates("2.2", "l32", "l64", "2.1", "e32", "e64", "1");
			// Installed 2.1 already has the second version, so 2.2 with its packages is offered
			// without being required.
			updates.CheckAvailableUpdates("CardioLog Lite", "2.1");
			Assert.True(updates.IsUpdateAvailable && !updates.IsRequired);
			Assert.Equal("2.2|l32|l64", updates.LatestVersion + "|" + updates.UpgradePathx32 + "|" + updates.UpgradePathx64);

			updates = new ProductUpdates("2.2", "l32", "l64", "2.1", "e32", "e64", "1");
			// Installed 2.2 is current: there is no update and no alert.
			updates.CheckAvailableUpdates("CardioLog Lite", "2.2");
			Assert.False(updates.IsUpdateAvailable || updates.Alert);
		}

		#endregion
	}
}
