<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Monitor_MonitoringServiceMain" %>
<html>
<head><title>Diagnostics service</title><style>.errorColor { color: red; }</style></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<p>State: <asp:Label ID="lblState" runat="server" /></p>
		<asp:LinkButton ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" />
	</form>
</body>
</html>
