<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Monitor_default" %>
<html>
<head>
	<title>Diagnostics</title>
	<script type="text/javascript">
		var services = [], sources = [];
		function Service(id, name, didRun) { this.id = id; this.name = name; this.didRun = didRun; services.push(this); }
		function Source(url, title, threshold, status) { this.url = url; this.title = title; this.threshold = threshold; this.status = status; sources.push(this); }
		function html(s) { return String(s).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/"/g, "&quot;"); }
	</script>
</head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<h3>Services</h3>
		<table id="services">
			<tr><td><a href="ServiceMain.aspx?state=<%= m_ServiceState %>">Scheduling service</a></td><td><%= m_ServiceState ? "Started" : "Stopped" %></td></tr>
			<tr><td><a href="MonitoringServiceMain.aspx?state=<%= m_MonitoringServiceState %>">Diagnostics service</a></td><td><%= m_MonitoringServiceState ? "Started" : "Stopped" %></td></tr>
			<script type="text/javascript">
				for (var i = 0; i < services.length; i++)
					document.write("<tr><td><a href=\"ServiceStatus.aspx?itemId=" + html(services[i].id) + "&status=" + services[i].didRun + "\">" + html(services[i].name) + "</a></td><td>" + (services[i].didRun == "True" ? "OK" : "Did not run") + "</td></tr>");
			</script>
		</table>
		<h3>Monitored sources</h3>
		<table id="sources">
			<tr><td><a href="MonitoredSourcesMain.aspx">All sources</a></td><td><%= m_SourceState ? "OK" : "Below threshold" %></td></tr>
			<script type="text/javascript">
				for (var i = 0; i < sources.length; i++)
					document.write("<tr><td><a href=\"editMonitoredSource.aspx?itemId=" + encodeURIComponent(sources[i].url) + "&status=" + sources[i].status + "\">" + html(sources[i].title) + "</a></td><td>" + html(sources[i].url) + "</td><td>" + sources[i].threshold + "</td><td>" + (sources[i].status == "True" ? "OK" : "Below threshold") + "</td></tr>");
			</script>
		</table>
		<a href="addMonitoredSource.aspx">Add a source</a>
	</form>
</body>
</html>
