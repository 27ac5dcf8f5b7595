<%@ Page Language="C#" AutoEventWireup="true" Inherits="Configuration_Step5" %>
<%@ Register Src="inc/WizTopl.ascx" TagName="WizTopl" TagPrefix="uc" %>
<%-- Without done=true: run in the hidden frame of Step4.aspx?done=true (step 5, Maintenance once); with done=true: the
     wizard's last page, with the events viewer. --%>
<html>
<head><title>CardioLog Lite Configuration Wizard - Finish</title></head>
<body style="font-family:verdana;font-size:10pt">
	<div id="LblSuccess" runat="server" style="color:green;"></div>
	<div id="LblWarning" runat="server" style="color:#b06000;"></div>
	<div id="LblError" runat="server" style="color:red;"></div>
	<asp:PlaceHolder ID="phEvents" runat="server" Visible="false">
		<iframe id="eventsFrame" runat="server" style="width:100%;height:400px"></iframe>
		<input type="button" value="Close" onclick="parent.location.href='/CardioLogLite/'" />
	</asp:PlaceHolder>
</body>
</html>
