<%@ Page Language="C#" AutoEventWireup="true" Inherits="Data_EventsViewer" %>
<html>
<head><title>Events</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="form1" runat="server">
		<div id="statusDiv" runat="server"></div>
		<asp:GridView ID="EventsGridView" runat="server" AutoGenerateColumns="true" />
	</form>
</body>
</html>
