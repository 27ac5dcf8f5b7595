<%@ Page Language="C#" AutoEventWireup="true" Inherits="Configuration_Step1" %>
<%@ Register Src="inc/WizTopl.ascx" TagName="WizTopl" TagPrefix="uc" %>
<html>
<head><title>CardioLog Lite Configuration Wizard</title></head>
<body style="font-family:verdana;font-size:10pt">
	<uc:WizTopl ID="Left1" runat="server" />
	<div class="wizSubTitle">Welcome</div>
	<p>This wizard installs the SharePoint 2007 tracking agent, configures the SharePoint 2007 portal adaptor, loads the
	portal tree and processes the first usage events.</p>
	<input type="button" id="btnNext" value="Next" onclick="location.href='Step2.aspx'" />
	<input type="button" id="btnCancel" runat="server" value="Cancel" onclick="parent.location.href='/CardioLogLite/'" />
</body>
</html>
