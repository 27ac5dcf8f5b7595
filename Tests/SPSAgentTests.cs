using System;
using System.Net;
using Xunit;

namespace Tests
{
	/// <summary>
	/// 004_SPSAgent: the agent's tunnel page and its cache page.
	/// </summary>
	public class SPSAgentTests
	{
		const string CollectorAnswer = "<log><status id='0'>OK</status><event id='42'/></log>";

		[Fact]
		public void TunnelForwardsEventsToCollector()
		{
			using (Listener collector = new Listener(CollectorAnswer))
			{
				string events = "<event><t>1</t></event>";
				string answer = Site.Get("ValvaRo/tunnel.aspx?u=" + WebUtility.UrlEncode(collector.Url + "monitor.aspx") +
					"&browserType=IE&sessionId=S1&P3=p3&un=DOMAIN%5Cbob&events=" + WebUtility.UrlEncode(events));
				Assert.Equal(CollectorAnswer, answer);
				string query = WebUtility.UrlDecode(collector.Queries[0]);
				Assert.Equal("?browserType=IE&session=S1&username=DOMAIN\\bob&P3=p3&events=" + events, query);

				string js = Site.Get("ValvaRo/tunnel.aspx?format=JS&u=" + WebUtility.UrlEncode(collector.Url + "monitor.aspx") + "&events=x");
				Assert.Equal("element.document.currentResponse = {statusId:0, statusText:\"OK\", eventId:42}", js);
			}
		}

		[Fact]
		public void TunnelStopsCallingCollectorThatDidNotAnswer()
		{
			string u = WebUtility.UrlEncode("http://127.0.0.1:1/monitor.aspx");
			string first = Site.Get("ValvaRo/tunnel.aspx?u=" + u + "&events=x");
			Assert.StartsWith("<xml><status id='-1'><![CDATA[Error catched in Tunnel: ", first);
			string second = Site.Get("ValvaRo/tunnel.aspx?u=" + u + "&events=x");
			Assert.Contains("is not responding, next attempt to connect will be on", second);
		}

		[Fact]
		public void RemoveCacheRemovesOneKeyOrAll()
		{
			Assert.Equal("ab", Site.CacheProbe("004_SPSAgent", "ValvaRo", "a,b", "a,b"));
			Site.Get("ValvaRo/RemoveCache.aspx?key=a");
			Assert.Equal("-b", Site.CacheProbe("004_SPSAgent", "ValvaRo", "", "a,b"));
			Site.Get("ValvaRo/RemoveCache.aspx");
			Assert.Equal("--", Site.CacheProbe("004_SPSAgent", "ValvaRo", "", "a,b"));
		}
	}
}
