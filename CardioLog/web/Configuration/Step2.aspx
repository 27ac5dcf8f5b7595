<%@ Page Language="C#" AutoEventWireup="true" Inherits="Configuration_Step2" %>
<%@ Register Src="inc/WizTopl.ascx" TagName="WizTopl" TagPrefix="uc" %>
<html>
<head><title>CardioLog Lite Configuration Wizard - Step 2</title></head>
<body style="font-family:verdana;font-size:10pt">
<form id="Form1" runat="server">
	<uc:WizTopl ID="Left1" runat="server" />
	<div class="wizSubTitle">Step 2: Install the SharePoint 2007 Tracking Agent</div>
	<div id="LblSuccess" runat="server" style="color:green;"></div>
	<div id="LblWarning" runat="server" style="color:#b06000;"></div>
	<div id="LblError" runat="server" style="color:red;"></div>
	<input type="hidden" id="txtServiceId" runat="server" />
	<asp:PlaceHolder ID="FormFields" runat="server">
		<table>
			<tr><td>SharePoint 2007 server</td><td><asp:TextBox ID="TxtSharePointServerName" runat="server" />
				<asp:RequiredFieldValidator ID="rfvTxtSharePointServerName" runat="server" ControlToValidate="TxtSharePointServerName" ErrorMessage="*" /></td></tr>
			<asp:PlaceHolder ID="phTemplatesDir" runat="server" Visible="false">
				<tr><td>SharePoint 'TEMPLATE' directory</td><td><asp:TextBox ID="txtTemplatesDir" runat="server" Columns="60" /></td></tr>
			</asp:PlaceHolder>
			<tr><td colspan="2"><asp:RadioButtonList ID="radioAddTrackingCode" runat="server">
				<asp:ListItem Value="1" Selected="True">Add the tracking code to the SharePoint 2007 CORE.JS files automatically</asp:ListItem>
				<asp:ListItem Value="0">I will add the tracking code myself</asp:ListItem>
			</asp:RadioButtonList></td></tr>
		</table>
		<a id="advancedTitle" runat="server" href="javascript:void(0)" onclick="var a=document.getElementById('advanced');a.style.display=a.style.display=='none'?'block':'none'">Advanced</a>
		<div id="advanced" runat="server" style="display:none">
			Agent server <asp:TextBox ID="TxtDomainName" runat="server" />
			<asp:RequiredFieldValidator ID="rfvTxtDomainName" runat="server" ControlToValidate="TxtDomainName" ErrorMessage="*" />
			Port <asp:TextBox ID="TxtPort" runat="server" Columns="5" />
			<asp:CheckBox ID="chkSSL" runat="server" Text="SSL (https)" />
		</div>
		<div>Tracking code:<br /><asp:TextBox ID="TxtTrackingCode" runat="server" TextMode="MultiLine" ReadOnly="true" Rows="10" Columns="90" /></div>
	</asp:PlaceHolder>
	<div id="LblStatus" runat="server"></div>
	<asp:PlaceHolder ID="phTroubleshootAgent" runat="server" Visible="false">
		<div id="divTestAgent" runat="server">
			<asp:LinkButton ID="A1" runat="server" OnClick="HandleTestAgent" Text="The console shows the last event's number" /><br />
			<asp:LinkButton ID="A2" runat="server" OnClick="HandleTestAgent" Text="The console shows 'None' as the last event" /><br />
			<asp:LinkButton ID="A3" runat="server" OnClick="HandleTestAgent" Text="No console appears" />
		</div>
		<div id="divTroubleShootAgent" runat="server" visible="false">
			<asp:LinkButton ID="B1" runat="server" OnClick="HandleTroubleShootAgent" Text="Nothing happens when I press Ctrl+F12" /><br />
			<asp:LinkButton ID="B2" runat="server" OnClick="HandleTroubleShootAgent" Text="I get a login box" /><br />
			<asp:LinkButton ID="B3" runat="server" OnClick="HandleTroubleShootAgent" Text="I get a JavaScript error" /><br />
			<asp:LinkButton ID="B4" runat="server" OnClick="HandleTroubleShootAgent" Text="I get a browser security message" />
		</div>
		<div id="divAgentStatus" runat="server"></div>
		<div id="divResultAgent" runat="server" visible="false">
			<asp:LinkButton ID="C1" runat="server" OnClick="HandleResultAgent" Text="It works now" /><br />
			<asp:LinkButton ID="C2" runat="server" OnClick="HandleResultAgent" Text="It works, but the agent answers slowly" /><br />
			<asp:LinkButton ID="C3" runat="server" OnClick="HandleResultAgent" Text="It still does not work" />
		</div>
	</asp:PlaceHolder>
	<input type="button" value="Back" onclick="location.href='Step1.aspx?done=true'" />
	<input type="button" id="btnSkip" runat="server" value="Skip" onclick="location.href='Step3.aspx'" />
	<asp:Button ID="btnNext" runat="server" Text="Next" OnClick="AddTrackingCode" />
	<input type="button" id="clientNext" runat="server" value="Next" style="display:none" onclick="location.href='Step3.aspx'" />
</form>
</body>
</html>
