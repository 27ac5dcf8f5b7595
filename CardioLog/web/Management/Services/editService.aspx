<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.Services.editService" %>
<html>
<head><title>Service schedule</title></head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<asp:RadioButtonList ID="rbScheduleList" runat="server" />
		<p>Time offset in seconds: <asp:TextBox ID="txtSeconds" runat="server" />
			<asp:LinkButton ID="btnCalc" runat="server" Text="Calculate" OnClick="btnCalc_Click" /></p>
		<p><asp:Label ID="lblNextRunTime" runat="server" /></p>
		<p><asp:CheckBox ID="chkEnableLogging" runat="server" Text="Verbose logging" /></p>
		<% if (!IsPostBack) txtServiceId.Value = serviceId.ToString(); %><input type="hidden" id="txtServiceId" runat="server" />
		<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
		<asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
	</form>
</body>
</html>
