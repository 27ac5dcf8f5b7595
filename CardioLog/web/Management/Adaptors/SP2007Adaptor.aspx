<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Adaptors_SP2007Adaptor" %>
<html>
<head><title>SharePoint 2007 Portal Adaptor</title></head>
<body style="font-family:verdana;font-size:10pt">
<form id="Form1" runat="server">
	<asp:Label ID="LblError" runat="server" ForeColor="Red" />
	<asp:Label ID="LblWarning" runat="server" ForeColor="#b06000" />
	<asp:Label ID="LblSuccess" runat="server" ForeColor="Green" />
	<table>
		<tr><td>Adaptor</td><td><asp:Label ID="LblAdaptorName" runat="server" /> <asp:Label ID="LblAdaptorDescription" runat="server" /></td></tr>
		<tr><td>Url</td><td><asp:Label ID="LblAdaptorUrl" runat="server" /></td></tr>
		<tr><td>Directory</td><td><asp:Label ID="LblAdaptorDirectory" runat="server" /></td></tr>
	</table>
	<asp:PlaceHolder ID="FormFields" runat="server">
		<table>
			<tr><td>SharePoint 2007 server</td><td><asp:TextBox ID="txtSharePointServerName" runat="server" /></td></tr>
			<asp:PlaceHolder ID="phTemplatesDir" runat="server" Visible="false">
				<tr><td>SharePoint 'TEMPLATE' directory</td><td><asp:TextBox ID="txtTemplatesDir" runat="server" Columns="60" /></td></tr>
			</asp:PlaceHolder>
			<tr><td>Configuration database server</td><td><asp:TextBox ID="TxtSharePointConfigDBServer" runat="server" /></td></tr>
			<tr><td>Configuration database name</td><td><asp:TextBox ID="TxtSharePointConfigDBName" runat="server" /></td></tr>
			<tr><td>Authentication</td><td><asp:RadioButtonList ID="RadioSharePointConfigDBServerAuthentication" runat="server" AutoPostBack="true">
				<asp:ListItem Value="win" Selected="True">Windows authentication</asp:ListItem>
				<asp:ListItem Value="sql">SQL Server authentication</asp:ListItem>
			</asp:RadioButtonList></td></tr>
			<tr><td>SQL account</td><td><asp:TextBox ID="TxtSharePointConfigDBSqlAccount" runat="server" /></td></tr>
			<tr><td>SQL password</td><td><asp:TextBox ID="TxtSharePointConfigDBSqlPassword" runat="server" TextMode="Password" /></td></tr>
			<tr><td>Web applications</td><td><asp:ListBox ID="listboxSharePointPublicUrls" runat="server" SelectionMode="Multiple" Rows="6" />
				<asp:Button ID="btnGetPublicUrls" runat="server" Text="Get public URLs" OnClick="GetPublicUrls" /></td></tr>
		</table>
		<asp:Button ID="btnTest" runat="server" Text="Test" OnClick="TestAdaptor" />
		<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="SaveAdaptor" />
	</asp:PlaceHolder>
</form>
</body>
</html>
