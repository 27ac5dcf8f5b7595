<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.Services.serviceParams" %>
<html>
<head><title>Service parameters</title></head>
<body style="font-family:verdana;font-size:10pt">
<form id="Form1" runat="server"><asp:PlaceHolder ID="ControlsPlaceHolder" runat="server" />
		<input type="hidden" id="txtServiceId" runat="server" />
		<asp:LinkButton ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
		<asp:PlaceHolder ID="TestDiv" runat="server" Visible="false"><asp:LinkButton ID="btnTest" runat="server" Text="Test" OnClick="btnTest_Click" /></asp:PlaceHolder>
		<asp:LinkButton ID="btnCancel" runat="server" Text="Cancel" OnClick="btnCancel_Click" />
	</form>
</body>
</html>
