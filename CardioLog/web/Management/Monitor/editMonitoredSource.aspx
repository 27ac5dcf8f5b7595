<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Monitor_editMonitoredSource" %>
<html>
<head><title>Monitored source</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<table>
			<tr><td><asp:Label ID="Label1" runat="server" Text="Url" /></td><td><asp:TextBox ID="txtUrl" runat="server" ReadOnly="true" /></td></tr>
			<tr><td><asp:Label ID="Label2" runat="server" Text="Title" /></td><td><asp:TextBox ID="txtTitle" runat="server" /></td></tr>
			<tr><td><asp:Label ID="Label3" runat="server" Text="Threshold" /></td><td><asp:TextBox ID="txtThreshold" runat="server" /></td></tr>
		</table>
		<p>Status: <span id="statusDiv" runat="server" style="color:red"></span></p>
		<div id="errorDiv" runat="server" style="color:red"></div>
		<asp:LinkButton ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
		<asp:LinkButton ID="btnDelete" runat="server" Text="Delete" OnClick="btnDelete_Click" />
		<asp:LinkButton ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
	</form>
</body>
</html>
