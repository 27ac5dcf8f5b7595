<%@ Control Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.Services.Migrated_Scheduler" %>
<table>
	<tr><td><asp:Label ID="Label3" runat="server" Text="SMTP mail server" /></td><td><asp:TextBox ID="txtSMTPServer" runat="server" /></td></tr>
	<tr><td><asp:Label ID="Label4" runat="server" Text="SMTP user" /></td><td><asp:TextBox ID="txtSMTPUser" runat="server" /></td></tr>
	<tr><td><asp:Label ID="Label6" runat="server" Text="SMTP password" /></td><td><asp:TextBox ID="txtSMTPPassword" runat="server" /></td></tr>
	<tr><td><asp:Label ID="Label1" runat="server" Text="Recipient" /></td><td><asp:TextBox ID="txtEmail" runat="server" />
		<asp:ImageButton ID="btnAdd" runat="server" AlternateText="Add" ImageUrl="~/images/add.gif" />
		<asp:ImageButton ID="btnRemove" runat="server" AlternateText="Remove" ImageUrl="~/images/remove.gif" /></td></tr>
	<tr><td></td><td><asp:ListBox ID="lstRecipients" runat="server" Rows="5" Width="250" /></td></tr>
</table>
<div id="errorDiv" runat="server" style="color:red"></div>
<script type="text/javascript">document.getElementById('<%= txtEmailId %>').focus();</script>
