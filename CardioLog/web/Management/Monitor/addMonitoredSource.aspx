<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Monitor_addMonitoredSource" %>
<html>
<head><title>Add a monitored source</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<table>
			<tr><td><asp:Label ID="Label1" runat="server" Text="Url" /></td><td><asp:TextBox ID="txtUrl" runat="server" /></td></tr>
			<tr id="btnMore" runat="server"><td><asp:Label ID="Label2" runat="server" Text="Title" /></td><td><asp:TextBox ID="txtTitle" runat="server" /></td></tr>
			<tr><td><asp:Label ID="Label3" runat="server" Text="Threshold" /></td><td><asp:TextBox ID="txtThreshold" runat="server" /></td></tr>
		</table>
		<div id="errorDiv" runat="server" style="color:red"></div>
		<input type="hidden" id="txtServiceId" runat="server" />
		<asp:LinkButton ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
		<asp:LinkButton ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
	</form>
</body>
</html>
