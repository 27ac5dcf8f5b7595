<%@ Control Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.Services.Migrated_ADAgent" %>
<table>
	<tr><td><asp:Label ID="Label1" runat="server" Text="AD connection string" /></td><td><asp:TextBox ID="txtADConnStr" runat="server" Width="350" /></td></tr>
	<tr><td><asp:Label ID="Label2" runat="server" Text="Users DN" /></td><td><asp:TextBox ID="txtUsersDN" runat="server" Width="350" /></td></tr>
	<tr><td><asp:Label ID="Label7" runat="server" Text="AD tree web service url" /></td><td><asp:TextBox ID="txtWebServiceUrl" runat="server" Width="350" /></td></tr>
	<tr><td><asp:Label ID="Label5" runat="server" Text="Domain" /></td><td><asp:TextBox ID="txtDomainName" runat="server" /></td></tr>
	<tr><td><asp:Label ID="Label3" runat="server" Text="User name" /></td><td><asp:TextBox ID="txtUserName" runat="server" /></td></tr>
	<tr><td><asp:Label ID="Label4" runat="server" Text="Password" /></td><td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td></tr>
	<tr><td><asp:Label ID="Label8" runat="server" Text="Confirm password" /></td><td><asp:TextBox ID="txtPassword2" runat="server" TextMode="Password" />
		<asp:CompareValidator ID="CompareValidator1" runat="server" ControlToValidate="txtPassword2" ControlToCompare="txtPassword" ErrorMessage="The passwords differ" /></td></tr>
	<tr><td><asp:Label ID="Label6" runat="server" Text="Active Directories" /></td><td><asp:ImageButton ID="btnAdd" runat="server" AlternateText="Add" ImageUrl="~/images/add.gif" />
		<asp:ImageButton ID="btnRemove" runat="server" AlternateText="Remove" ImageUrl="~/images/remove.gif" /></td></tr>
	<tr><td></td><td><asp:ListBox ID="lstSelected" runat="server" Rows="5" Width="350" AutoPostBack="true" OnSelectedIndexChanged="lstSelected_SelectedIndexChanged" /></td></tr>
</table>
