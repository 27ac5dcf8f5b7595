<%@ Page Language="C#" AutoEventWireup="true" Inherits="Configuration_Step3" %>
<%@ Register Src="inc/WizTopl.ascx" TagName="WizTopl" TagPrefix="uc" %>
<html>
<head><title>CardioLog Lite Configuration Wizard - Step 3</title>
<script type="text/javascript">
	function gotoNextStep() { location.href = 'Step4.aspx?done=true'; }
	function ConfirmSave() {
		if (confirm('The selected SharePoint web applications differ from the saved ones. Save the new selection?'))
			document.getElementById('btnConfirmSave').click();
	}
</script>
</head>
<body style="font-family:verdana;font-size:10pt">
<form id="Form1" runat="server">
	<uc:WizTopl ID="Left1" runat="server" />
	<div class="wizSubTitle">Step 3: Configure the SharePoint 2007 Portal Adaptor</div>
	<div id="LblSuccess" runat="server" style="color:green;"></div>
	<div id="LblWarning" runat="server" style="color:#b06000;"></div>
	<div id="LblError" runat="server" style="color:red;"></div>
	<table>
		<tr><td>Adaptor</td><td><asp:Label ID="LblAdaptorName" runat="server" /> <asp:Label ID="LblAdaptorDescription" runat="server" /></td></tr>
		<tr><td>Url</td><td><asp:Label ID="LblAdaptorUrl" runat="server" /></td></tr>
		<tr><td>Directory</td><td><asp:Label ID="LblAdaptorDirectory" runat="server" /></td></tr>
	</table>
	<asp:PlaceHolder ID="AdaptorFormFields" runat="server">
		<table>
			<tr><td>SharePoint 2007 server</td><td><asp:TextBox ID="txtAdaptorSharePointServerName" runat="server" />
				<asp:RequiredFieldValidator ID="rfvSharePointServerName" runat="server" ControlToValidate="txtAdaptorSharePointServerName" ErrorMessage="*" /></td></tr>
			<asp:PlaceHolder ID="phAdaptorTemplatesDir" runat="server" Visible="false">
				<tr><td>SharePoint 'TEMPLATE' directory</td><td><asp:TextBox ID="txtAdaptorTemplatesDir" runat="server" Columns="60" /></td></tr>
			</asp:PlaceHolder>
			<tr><td>Configuration database server</td><td><asp:TextBox ID="TxtSharePointConfigDBServer" runat="server" />
				<asp:RequiredFieldValidator ID="rfvSharePointConfigDBServer" runat="server" ControlToValidate="TxtSharePointConfigDBServer" ErrorMessage="*" /></td></tr>
			<tr><td>Configuration database name</td><td><asp:TextBox ID="TxtSharePointConfigDBName" runat="server" />
				<asp:RequiredFieldValidator ID="rfvSharePointConfigDBName" runat="server" ControlToValidate="TxtSharePointConfigDBName" ErrorMessage="*" /></td></tr>
			<tr><td>Authentication</td><td><asp:RadioButtonList ID="RadioSharePointConfigDBServerAuthentication" runat="server" AutoPostBack="true"
				OnSelectedIndexChanged="RadioSharePointConfigDBServerAuthentication_SelectedIndexChanged">
				<asp:ListItem Value="win" Selected="True">Windows authentication</asp:ListItem>
				<asp:ListItem Value="sql">SQL Server authentication</asp:ListItem>
			</asp:RadioButtonList></td></tr>
			<tr><td>SQL account</td><td><asp:TextBox ID="TxtSharePointConfigDBSqlAccount" runat="server" /></td></tr>
			<tr><td>SQL password</td><td><asp:TextBox ID="TxtSharePointConfigDBSqlPassword" runat="server" TextMode="Password" /></td></tr>
		</table>
	</asp:PlaceHolder>
	<asp:PlaceHolder ID="phPublicUrls" runat="server" Visible="false">
		SharePoint web applications to monitor:<br />
		<asp:ListBox ID="listboxSharePointPublicUrls" runat="server" SelectionMode="Multiple" Rows="6" />
		<asp:RequiredFieldValidator ID="rfvPublicUrls" runat="server" ControlToValidate="listboxSharePointPublicUrls" ErrorMessage="*" />
	</asp:PlaceHolder>
	<br />
	<input type="button" value="Back" onclick="location.href='Step2.aspx'" />
	<input type="button" id="btnSkip" runat="server" value="Skip" onclick="gotoNextStep()" />
	<input type="button" id="btnTryAgain" runat="server" value="Try again" onclick="location.href='Step3.aspx?reload=true'" />
	<asp:Button ID="btnNext" runat="server" Text="Next" OnClick="TestAdaptor" />
	<asp:Button ID="btnSaveNext" runat="server" Text="Save" OnClick="SaveAdaptor" Visible="false" />
	<asp:Button ID="btnConfirmSave" runat="server" Text="Save" OnClick="ConfirmSave_Click" style="display:none" />
	<script type="text/javascript"><%= gotoNextStep %></script>
</form>
</body>
</html>
