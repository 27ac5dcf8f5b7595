<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Agents_MOSS2007Agent" %>
<html>
<head><title>SharePoint 2007 Tracking Agent</title></head>
<body style="font-family:verdana;font-size:10pt">
<form id="Form1" runat="server">
	<asp:Label ID="LblError" runat="server" ForeColor="Red" />
	<asp:Label ID="LblSuccess" runat="server" ForeColor="Green" />
	<table>
		<tr><td>Agent server</td><td><asp:TextBox ID="TxtDomainName" runat="server" />
			<asp:Button ID="btnUpdateDomainName" runat="server" Text="Update" OnClick="UpdateDomainName" CausesValidation="false" /></td></tr>
	</table>
	<div>Tracking code:<br /><asp:TextBox ID="TxtTrackingCode" runat="server" TextMode="MultiLine" ReadOnly="true" Rows="10" Columns="90" /></div>
	<asp:PlaceHolder ID="FormFields" runat="server">
		<table>
			<tr><td>SharePoint 2007 server</td><td><asp:TextBox ID="TxtSharePointServerName" runat="server" />
				<asp:RequiredFieldValidator ID="rfvTxtSharePointServerName" runat="server" ControlToValidate="TxtSharePointServerName" ErrorMessage="*" /></td></tr>
			<asp:PlaceHolder ID="phTemplatesDir" runat="server" Visible="false">
				<tr><td>SharePoint 'TEMPLATE' directory</td><td><asp:TextBox ID="txtTemplatesDir" runat="server" Columns="60" /></td></tr>
			</asp:PlaceHolder>
		</table>
		<asp:Button ID="btnAddTrackingCode" runat="server" Text="Add the tracking code to CORE.JS" OnClick="AddTrackingCode" />
	</asp:PlaceHolder>
</form>
</body>
</html>
