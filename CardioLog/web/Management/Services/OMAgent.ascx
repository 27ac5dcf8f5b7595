<%@ Control Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.Services.Migrated_OMAgent" %>
<script type="text/javascript">
function ConfirmRemove() { if (confirm('Remove the selected web service?')) document.getElementById('<%= btnConfirmRemove.ClientID %>').click(); }
</script>
<table>
	<tr><td><asp:Label ID="Label5" runat="server" Text="Web service url" /></td><td><asp:TextBox ID="txtWebServiceUrl" runat="server" Width="350" /></td></tr>
	<tr><td><asp:Label ID="Label10" runat="server" Text="Web method" /></td><td><asp:TextBox ID="txtWebMethod" runat="server" Text="GetTree" /></td></tr>
	<tr><td></td><td><asp:ImageButton ID="btnAddUrl" runat="server" AlternateText="Add" ImageUrl="~/images/add.gif" />
		<asp:ImageButton ID="btnRemoveUrl" runat="server" AlternateText="Remove" ImageUrl="~/images/remove.gif" /></td></tr>
	<tr><td></td><td><asp:ListBox ID="lstWebServices" runat="server" Rows="5" Width="350" AutoPostBack="true" OnSelectedIndexChanged="lstWebServices_SelectedIndexChanged" /></td></tr>
</table>
<asp:Button ID="btnConfirmRemove" runat="server" OnClick="ConfirmRemove_Click" style="display:none" />
