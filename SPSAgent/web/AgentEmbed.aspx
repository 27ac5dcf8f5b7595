<%@ Page Language="C#" ContentType="text/javascript" %>
// The SharePoint 2007 tracking agent, loaded by the tracking code in CORE.JS on every portal page: it sends a page
// view of the page through the agent's tunnel (format=JS), which forwards it to the event collector; the tunnel's
// answer sets element.document.currentResponse. The wizard (step 2) rewrites the URLs below when the agent moves.
var element = { document: {} };
element.TunnelPath = "http://127.0.0.1:8080/ValvaRo/tunnel.aspx";
element.AgentDirectory = "http://127.0.0.1:8080/ValvaRo";
element.EventCollectorPath = "http://127.0.0.1:8080/EventCollector/monitor.aspx";
(function () {
	var pageView = "<event><![CDATA[et=0&t=" + new Date().getTime() + "&u=" + encodeURIComponent(location.href) + "&]]></event>";
	var script = document.createElement("script");
	script.type = "text/javascript";
	script.src = element.TunnelPath + "?format=JS&u=" + encodeURIComponent(element.EventCollectorPath) +
		"&browserType=" + encodeURIComponent(navigator.appName) + "&events=" + encodeURIComponent(pageView);
	document.getElementsByTagName("head")[0].appendChild(script);
})();
