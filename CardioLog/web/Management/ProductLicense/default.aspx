<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_ProductLicense_default" %>
<html>
<head>
	<title>Product License</title>
</head>
<body>
	<form id="form1" runat="server" enctype="multipart/form-data">
		<h3>Product edition and version</h3>
		<table><%= productEditionAndVersion %></table>
		<h3>Licensed features</h3>
		<table><%= featuresTable %></table>
		<asp:PlaceHolder ID="phLite" runat="server" Visible="false">
			<h3>Bundles</h3>
			<table><%= bundlesTable %></table>
			<h3>Reports</h3>
			<table><%= reportsTable %></table>
		</asp:PlaceHolder>
		<h3>License administration tool</h3>
		<p><%= licAdminPath %></p>
		<h3>Install a license file</h3>
		<asp:FileUpload ID="FU" runat="server" />
		<asp:Button ID="BtnInstall" runat="server" Text="Install" OnClick="InstallLicenseFile" />
		<p><asp:Label ID="LblError" runat="server" ForeColor="Red" /></p>
		<%= alert %>
	</form>
</body>
</html>
