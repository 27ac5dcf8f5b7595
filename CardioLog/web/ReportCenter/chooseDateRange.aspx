<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.ReportCenter.chooseDateRange" %>
<html>
<head><title>Set Date Range</title>
<script type="text/javascript">
function ok() {
	var f = document.forms[0];
	var url = '../CLReport/contextBasedReport.aspx?reportId=<%= EntityId %>&startDate=' + encodeURIComponent(f.startDate.value) + '&endDate=' + encodeURIComponent(f.endDate.value) + '&timeInterval=' + f.timeInterval.value;
	if (window.dialogArguments && window.dialogArguments.callback) { window.dialogArguments.callback(url); self.close(); } else { window.location.href = url; }
}
</script>
</head>
<body>
<form id="Form1" runat="server">
From (dd/mm/yyyy) <input type="text" name="startDate" /> to <input type="text" name="endDate" />
<select name="timeInterval"><option value="1">Hourly</option><option value="2" selected="selected">Daily</option><option value="4">Monthly</option></select>
<input type="button" value="OK" onclick="ok()" />
</form>
</body>
</html>
