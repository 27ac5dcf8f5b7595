/*
 * Drives the agent's tunnel page and cache page over HTTP. AgentCollector rewrites the event
 * collector address in the agent's script for the length of a using block. Listener instances act
 * as collectors and record each query they receive, and the tunnel tests compare the tunnel's
 * reply with those recorded queries. The cache test writes keys through Site.CacheProbe and reads
 * them back after calls to RemoveCache.aspx.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>
	/// SPSAgent: the agent's tunnel page and its cache page.
	/// </summary>
	public class SPSAgentTests
	{
		const string CollectorAnswer = "<log><status id='0'>OK</status><event id='42'/></log>";

		/// <summary>
		/// The agent's script (AgentEmbed.aspx, where the tunnel reads its event collector) naming the address as its
		/// element.EventCollectorPath, until disposed.
		/// </summary>
		sealed class AgentCollector : IDisposable
		{
			static readonly string Agent = Path.Combine(Site.Repository, "SPSAgent", "web", "AgentEmbed.aspx");
			/// <summary>
			/// Read when the object is built, before the constructor's rewrite, so Dispose can put
			/// the script's original text back.
			/// </summary>
			readonly string m_Saved = File.ReadAllText(Agent);

			public AgentCollector(string url)
			{
				// Only a quoted EventCollectorPath assignment is replaced; if the script has no
				// such line, the file is written back unchanged.
				File.WriteAllText(Agent, Regex.Replace(m_Saved, "element.EventCollectorPath = \"[^\"]*\"", "element.EventCollectorPath = \"" + url + "\""));
			}

			public void Dispose()
			{
				File.WriteAllText(Agent, m_Saved);
			}
		}

		[Fact]
		public void TunnelForwardsEventsToCollector()
		{
			using (Listener collector = new Listener(CollectorAnswer))
			using (Listener other = new Listener(CollectorAnswer))
			using (new AgentCollector(collector.Url + "monitor.aspx"))
			{
				string events = "<event><t>1</t></event>";
				string answer = Site.Get("ValvaRo/tunnel.aspx?u=" + WebUtility.UrlEncode(collector.Url + "monitor.aspx") +
					"&browserType=IE&sessionId=S1&P3=p3&un=DOMAIN%5Cbob&events=" + WebUtility.UrlEncode(events));
				Assert.Equal(CollectorAnswer, answer);
				string query = WebUtility.UrlDecode(collector.Queries[0]);
				// The tunnel renames sessionId to session and un to username, and the collector
				// receives DOMAIN\bob once its %5C is decoded.
				Assert.Equal("?browserType=IE&session=S1&username=DOMAIN\\bob&P3=p3&events=" + events, query);

				string js = Site.Get("ValvaRo/tunnel.aspx?format=JS&u=" + WebUtility.UrlEncode(collector.Url + "monitor.aspx") + "&events=x");
				// With format=JS the collector's status id, status text and event id come back as
				// a script object assigned to currentResponse.
				Assert.Equal("element.document.currentResponse = {statusId:0, statusText:\"OK\", eventId:42}", js);

				// u naming another server: the events still go to the collector the agent's script names
				Assert.Equal(CollectorAnswer, Site.Get("ValvaRo/tunnel.aspx?u=" + WebUtility.UrlEncode(other.Url + "monitor.aspx") + "&events=x"));
				Assert.Empty(other.Queries);
				// Three queries: the two earlier requests plus the one naming the other server,
				// which still reached this collector.
				Assert.Equal(3, collector.Queries.Count);
			}
		}

		/// <summary>
		/// The collector's text, a Windows path and a second line, reaches the agent's script as the same string.
		/// </summary>
		[Fact]
		public void TunnelWritesCollectorTextAsScriptString()
		{
			using (Listener collector = new Listener("<log><status id='-1'><![CDATA[Could not find file \"C:\\Logs\\events.log\".\nLine 2]]></status></log>"))
			using (new AgentCollector(collector.Url + "monitor.aspx"))
				Assert.Equal("element.document.currentResponse = {statusId:-1, statusText:\"Could not find file \\\"C:\\\\Logs\\\\events.log\\\".\\nLine 2\"}",
					Site.Get("ValvaRo/tunnel.aspx?format=JS&u=" + WebUtility.UrlEncode(collector.Url + "monitor.aspx") + "&events=x"));
		}

		[Fact]
		public void TunnelStopsCallingCollectorThatDidNotAnswer()
		{
			string u = WebUtility.UrlEncode("http://127.0.0.1:1/monitor.aspx");
			using (new AgentCollector("http://127.0.0.1:1/monitor.aspx"))
			{
				string first = Site.Get("ValvaRo/tunnel.aspx?u=" + u + "&events=x");
				// Nothing listens on port 1 of the loopback address here, so the first call fails
				// to connect.
				Assert.StartsWith("<xml><status id='-1'><![CDATA[Error catched in Tunnel: ", first);
				string second = Site.Get("ValvaRo/tunnel.aspx?u=" + u + "&events=x");
				Assert.Contains("is not responding, next attempt to connect will be on", second);
			}
		}

		[Fact]
		public void RemoveCacheRemovesOneKeyOrAll()
		{
			Assert.Equal("ab", Site.CacheProbe("SPSAgent", "ValvaRo", "a,b", "a,b"));
			Site.Get("ValvaRo/RemoveCache.aspx?key=a");
			// Only key a was removed, so the probe writes - for a and b for b.
			Assert.Equal("-b", Site.CacheProbe("SPSAgent", "ValvaRo", "", "a,b"));
			Site.Get("ValvaRo/RemoveCache.aspx");
			// A call without a key removed both, so each key reads as -.
			Assert.Equal("--", Site.CacheProbe("SPSAgent", "ValvaRo", "", "a,b"));
		}
	}
}
