<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Monitor_ServiceStatus" %>
<html>
<head><title>Service status</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<p><asp:Label ID="lblScheduleType" runat="server" /></p>
		<p><asp:Label ID="lblLastRunTime" runat="server" /></p>
		<p><asp:Label ID="lblNextRunTime" runat="server" /></p>
		<p>Status: <span id="statusDiv" runat="server" style="color:red"></span></p>
		<asp:HyperLink ID="HyperFileUrl" runat="server" Text="Log file" />
	</form>
</body>
</html>
