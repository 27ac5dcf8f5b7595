<%@ Page Language="C#" AutoEventWireup="true" Inherits="InstallUpdates" %>
<html>
<head id="Head1" runat="server">
	<title>CardioLog Product Updates</title>
</head>
<body>
	<form id="Form1" runat="server">
		<h2><%= MainTitle %></h2>
		<asp:PlaceHolder ID="phConnected" runat="server">
			<p>Installed: <%= Edition + " " + CurrentVersion %></p>
			<p>Available: <%= Edition + " " + AvailableVersion %></p>
			<p>Download: <a href="<%= Pathx32 %>"><%= Pathx32FileName %></a> (32-bit), <a href="<%= Pathx64 %>"><%= Pathx64FileName %></a> (64-bit)</p>
			<p><a href="<%= UpdatesPagePath %>" target="_blank">What is new in this version</a></p>
			<p><asp:Label ID="txtRequired" runat="server" Text="This update is required." /></p>
		</asp:PlaceHolder>
		<asp:PlaceHolder ID="phNotConnected" runat="server">
			<p>The product updates site could not be reached. Check this server's Internet connection.</p>
		</asp:PlaceHolder>
		<p><asp:CheckBox ID="chkNoUpdates" runat="server" Text="Do not check for updates anymore" /></p>
		<table><tr><td id="btnSave" runat="server" disabled="disabled"><input type="submit" value="OK" /></td></tr></table>
	</form>
</body>
</html>
