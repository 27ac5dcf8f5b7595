<%@ Control Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.Services.Migrated_CategoryAgent" %>
<table>
	<tr><td>Category source url</td><td><asp:TextBox ID="txtWebServiceUrl" runat="server" Width="350" /></td></tr>
	<tr><td>Web method (.asmx sources)</td><td><asp:TextBox ID="txtWebMethod" runat="server" /></td></tr>
	<tr><td></td><td><asp:ImageButton ID="btnAddUrl" runat="server" AlternateText="Add" ImageUrl="~/images/add.gif" />
		<asp:ImageButton ID="btnRemoveUrl" runat="server" AlternateText="Remove" ImageUrl="~/images/remove.gif" /></td></tr>
	<tr><td></td><td><asp:ListBox ID="lstWebServices" runat="server" Rows="5" Width="350" /></td></tr>
	<tr><td>Request timeout (ms)</td><td><asp:TextBox ID="txtTimeout" runat="server" /></td></tr>
</table>
