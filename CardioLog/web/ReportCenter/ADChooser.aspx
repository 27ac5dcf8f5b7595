<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.ReportCenter.ADChooser" %>
<!DOCTYPE html>
<html>
<head>
	<title>Choose users and groups</title>
	<script type="text/javascript">
		// Looks the term up in the directory copy (Data/QueryAD.aspx) and lists the users and groups found.
		function search() {
			var term = document.getElementById('term').value, type = document.getElementById('type').value;
			var request = new XMLHttpRequest();
			request.open('GET', '../Data/QueryAD.aspx?type=' + type + '&term=' + encodeURIComponent(term), false);
			request.send(null);
			var list = document.getElementById('found'), results = request.responseXML ? request.responseXML.getElementsByTagName('result') : [];
			document.getElementById('errorDiv').innerHTML = request.status == 200 ? '' : 'The lookup failed.';
			list.options.length = 0;
			for (var i = 0; i < results.length; i++)
				list.options[list.options.length] = new Option(results[i].textContent, results[i].getAttribute('type') + ':' + results[i].getAttribute('id'));
			return false;
		}
		// Hands the chosen entries (text and type:id) back to the opener and closes.
		function choose() {
			var list = document.getElementById('found'), chosen = [];
			for (var i = 0; i < list.options.length; i++)
				if (list.options[i].selected) chosen.push({ text: list.options[i].text, value: list.options[i].value });
			if (window.dialogArguments && window.dialogArguments.callback) window.dialogArguments.callback(chosen);
			window.returnValue = chosen;
			window.close();
		}
	</script>
</head>
<body>
	<form id="Form1" runat="server" onsubmit="return search();">
		<input type="text" id="term" />
		<select id="type"><option value="0">Groups</option><option value="1">Users</option><option value="2">All</option></select>
		<input type="submit" value="Search" />
		<div id="errorDiv" runat="server"></div>
		<select id="found" multiple="multiple" size="12" style="width: 100%"></select>
		<input type="button" value="OK" onclick="choose();" /> <input type="button" value="Cancel" onclick="window.close();" />
	</form>
</body>
</html>
