<%@ Page Language="C#" AutoEventWireup="true" Inherits="LicenseExpired" %>
<html>
<head>
	<title><%= PageTitle %></title>
	<script type="text/javascript">
		function showBoxes(manual) {
			document.getElementById('onlineBoxes').style.display = manual ? 'none' : '';
			document.getElementById('manualBoxes').style.display = manual ? '' : 'none';
		}
		function showManual() {
			document.getElementById('RbManual').checked = true;
			showBoxes(true);
		}
	</script>
</head>
<body onload="<%= Toggle %>">
	<form id="form1" runat="server">
		<h2><%= PageTitle %></h2>
		<asp:PlaceHolder ID="phTrialExpired" runat="server" Visible="false">
			<p>Your CardioLog Lite license has expired or is not valid.</p>
			<p>Install a valid license with the license administration tool: <%= licAdminPath %></p>
		</asp:PlaceHolder>
		<asp:PlaceHolder ID="phRegCodeActivation" runat="server">
			<p><asp:RadioButton ID="RbOnline" runat="server" GroupName="Activation" Checked="true" Text="Online activation" onclick="showBoxes(false)" /></p>
			<div id="onlineBoxes">
				Activation code:
				<asp:TextBox ID="TxtAC1" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC2" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC3" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC4" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC5" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC6" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC7" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC8" runat="server" MaxLength="4" Columns="4" />
				<asp:TextBox ID="TxtAC100" runat="server" Visible="false" Columns="39" />
			</div>
			<p><asp:RadioButton ID="RbManual" runat="server" GroupName="Activation" Text="Manual activation" onclick="showBoxes(true)" /></p>
			<div id="manualBoxes" style="display:none">
				Activation code:
				<asp:TextBox ID="TxtAC11" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC12" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC13" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC14" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC15" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC16" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC17" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC18" runat="server" MaxLength="4" Columns="4" />
				<asp:TextBox ID="TxtAC101" runat="server" Visible="false" Columns="39" /><br />
				Manual code:
				<asp:TextBox ID="TxtAC21" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC22" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC23" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC24" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC25" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC26" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC27" runat="server" MaxLength="4" Columns="4" />-<asp:TextBox ID="TxtAC28" runat="server" MaxLength="4" Columns="4" />
				<asp:TextBox ID="TxtAC102" runat="server" Visible="false" Columns="39" /><br />
				<a href="<%= ManualActivationUrl %>" target="_blank">Get a manual code</a>
			</div>
			<p><asp:CheckBox ID="CbGetUpdates" runat="server" Checked="true" Text="Get product updates" /></p>
			<asp:Button ID="BtnActivate" runat="server" OnClick="ValidateRegCode" />
			<asp:Label ID="status" runat="server" />
			<p><asp:Label ID="LblError" runat="server" /></p>
			<%= ValidateRegCodeHTML %>
			<% if (ClientInternetConnectionUrl != string.Empty) { %><img style="display:none" src="<%= ClientInternetConnectionUrl %>" alt="" onerror="document.getElementById('LblError').innerHTML = 'This server cannot reach the Internet: use manual activation.'" /><% } %>
		</asp:PlaceHolder>
	</form>
</body>
</html>
