<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.generalError" %>
<html>
<head><title>Error</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<table>
			<tr id="CLReportTableRow" runat="server"><td><b>An error occurred</b></td></tr>
			<tr><td id="messageText" runat="server"><asp:Label ID="errorText" runat="server" /></td></tr>
		</table>
	</form>
</body>
</html>
