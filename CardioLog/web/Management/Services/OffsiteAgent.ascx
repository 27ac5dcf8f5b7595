<%@ Control Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.Services.Migrated_OffsiteAgent" %>
<table>
	<tr><td>Offsite collector url</td><td><asp:TextBox ID="txtOffsiteUrl" runat="server" Width="350" /></td></tr>
	<tr><td>Bulk size (events)</td><td><asp:TextBox ID="txtBulkSize" runat="server" /></td></tr>
	<tr><td></td><td><asp:ImageButton ID="btnAdd" runat="server" AlternateText="Add" ImageUrl="~/images/add.gif" />
		<asp:ImageButton ID="btnRemove" runat="server" AlternateText="Remove" ImageUrl="~/images/remove.gif" /></td></tr>
	<tr><td></td><td><asp:ListBox ID="lstOffsites" runat="server" Rows="5" Width="350" /></td></tr>
</table>
