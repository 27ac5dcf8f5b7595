<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.UrlMappings.addUrlMapping" %>
<html>
<head><title>Add a url mapping</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<table>
			<tr><td>Pattern</td><td><asp:TextBox ID="txtPattern" runat="server" Width="300" /></td></tr>
			<tr><td>Action</td><td><asp:TextBox ID="txtAction" runat="server" Width="300" /></td></tr>
			<tr><td>Order</td><td><asp:DropDownList ID="lstOrder" runat="server" /></td></tr>
			<tr><td></td><td><asp:CheckBox ID="chkAllowContinue" runat="server" Text="Allow continue" /></td></tr>
		</table>
		<div id="errorDiv" runat="server" style="color:red"></div>
		<asp:LinkButton ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
		<asp:LinkButton ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
	</form>
</body>
</html>
