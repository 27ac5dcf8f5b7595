<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.index" %>
<html>
<head>
<title>CardioLog</title>
<script type="text/javascript" src="Scripts/console.js"></script>
</head>
<body>
<%= ConfigWizHTML %>
<%= GetUpdatesHTML %>
<table width="100%" height="100%">
<tr>
<td valign="top" width="250">
<div class="treeTitle">Reports</div>
<div id="reportsTree"><%= drawReportsTree() %></div>
<div class="treeTitle">Administration</div>
<div id="administrationTree"><%= drawAdministrationTree() %></div>
</td>
<td valign="top"><iframe id="reportFrame" name="reportFrame" width="100%" height="100%" frameborder="0"></iframe><div id="loadingDiv" style="display:none">Loading...</div></td>
</tr>
</table>
<script type="text/javascript">
var userName = '<%= EncodedUserName %>', firstReportId = '<%= FirstReportId %>', showWiz = <%= ShowWiz ? "true" : "false" %>;
if (firstReportId != '') callFromTree('Report', firstReportId, '', null);
</script>
</body>
</html>
