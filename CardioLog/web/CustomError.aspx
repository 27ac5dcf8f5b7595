<%@ Page Language="C#" AutoEventWireup="true" Inherits="CustomError" %>
<html>
<head><title><%= PageTitle %></title></head>
<body id="bodyElement" runat="server" style="font-family:verdana;font-size:10pt;">
	<h3><%= PageTitle %></h3>
	<asp:PlaceHolder ID="phAppPoolCannotAccessSQL" runat="server" Visible="false">
		<p>The console cannot open the CardioLog Lite database. Check that the database server runs and that the
		application pool's account may log in to it.</p>
		<p><asp:Label ID="LblError" runat="server" /></p>
	</asp:PlaceHolder>
	<asp:PlaceHolder ID="phSP2007AdaptorNotConfigured" runat="server" Visible="false">
		<p>The SharePoint 2007 adaptor is not configured, so no reporting data can be shown yet.</p>
	</asp:PlaceHolder>
</body>
</html>
