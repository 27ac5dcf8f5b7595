<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Monitor_ServiceMain" %>
<html>
<head><title>Scheduling service</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<p>State: <asp:Label ID="lblState" runat="server" /></p>
		<p>Status: <span id="statusDiv" runat="server" class="error"></span></p>
		<p><asp:CheckBox ID="chkAlert" runat="server" Text="Mail an alert when the services fail" /></p>
		<input type="hidden" id="schedulerId" value="<%= m_SchedulerId %>" />
		<asp:LinkButton ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" />
		<asp:LinkButton ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
	</form>
</body>
</html>
