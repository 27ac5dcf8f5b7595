<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Monitor_MonitoredSourcesMain" %>
<html>
<head><title>Event processing</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<p>Status: <span id="statusDiv" runat="server" style="color:red"></span></p>
		<p>Processed events: <asp:Label ID="lblProcessedEvents" runat="server" /></p>
		<p>Events waiting to be processed: <asp:Label ID="lblTempEvents" runat="server" /></p>
		<p>Lost events: <asp:Label ID="lblLostEvents" runat="server" /></p>
		<p>Threshold (events): <asp:TextBox ID="txtThreshold" runat="server" /></p>
		<p>Period (hours): <asp:TextBox ID="txtPeriod" runat="server" /></p>
		<p><asp:CheckBox ID="chkAlert" runat="server" Text="Mail an alert when events are not processed" /></p>
		<input type="hidden" id="schedulerId" value="<%= m_SchedulerId %>" />
		<asp:LinkButton ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" />
		<asp:LinkButton ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
	</form>
</body>
</html>
