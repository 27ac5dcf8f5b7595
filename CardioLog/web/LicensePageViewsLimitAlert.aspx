<%@ Page Language="C#" AutoEventWireup="true" Inherits="LicensePageViewsLimitAlert" %>
<html>
<head>
	<title><%= TopBarTitle %></title>
</head>
<body class="<%= IsAlert ? "alert" : "error" %>">
	<form id="Form1" runat="server">
		<div class="topBar"><%= TopBarTitle %></div>
		<h2><img src="/CardioLogLite/images/<%= Icon %>" alt="" /> <%= Title %></h2>
		<p><%= Desc %></p>
		<input id="btnCancel" runat="server" type="button" value="Close" onclick="parent.document.getElementById('WIZ_window').style.display = 'none'; parent.document.getElementById('WIZ_overlay').style.display = 'none';" />
	</form>
</body>
</html>
