<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.UrlMappings.UrlMappings" %>
<html>
<head><title>Url Mappings</title>
<script type="text/javascript">
var mappings = [];
function Map(pattern, action, allowContinue, order, isDefault) {
	this.pattern = pattern; this.action = action; this.allowContinue = allowContinue; this.order = order; this.isDefault = isDefault;
	mappings.push(this);
}
var mappingsId = '<%= CardioLog.API.Util.encodeJS(id) %>';
function dialog(url) { window.showModalDialog(url, { callback: function (err) { if (err) alert(err); location.reload(); } }); }
function addMapping() { dialog('AddUrlMapping.aspx?id=' + encodeURIComponent(mappingsId)); }
function editMapping(i) { dialog('EditUrlMapping.aspx?id=' + encodeURIComponent(mappingsId) + '&itemId=' + encodeURIComponent(mappings[i].pattern)); }
function deleteMapping(i) {
	if (confirm('Delete the url mapping ' + mappings[i].pattern + '?'))
	{
		// the dialog deletes the mappings first; its answer is not needed
		var request = new XMLHttpRequest();
		request.open('GET', 'EditUrlMapping.aspx?id=' + encodeURIComponent(mappingsId) + '&itemId=' + encodeURIComponent(mappings[i].pattern) + '&mappingsIds=' + encodeURIComponent(mappings[i].pattern), false);
		request.send(null);
		location.reload();
	}
}
</script>
</head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<h3>Url Mappings<%= offsite ? " (offsite collector " + Server.HtmlEncode(id) + ")" : string.Empty %></h3>
		<table id="mappingsTable" border="1" cellspacing="0" cellpadding="3">
			<tr><th>Order</th><th>Pattern</th><th>Action</th><th>Allow continue</th><th></th></tr>
		</table>
		<a href="javascript:addMapping()">Add</a>
	</form>
	<script type="text/javascript">
	var table = document.getElementById('mappingsTable');
	for (var i = 0; i < mappings.length; i++) {
		var row = table.insertRow(-1), m = mappings[i];
		row.insertCell(-1).innerText = m.order;
		row.insertCell(-1).innerText = m.pattern;
		row.insertCell(-1).innerText = m.action;
		row.insertCell(-1).innerText = m.allowContinue == '1' ? 'yes' : 'no';
		row.insertCell(-1).innerHTML = '<a href="javascript:editMapping(' + i + ')">Edit</a> <a href="javascript:deleteMapping(' + i + ')">Delete</a>';
	}
	</script>
</body>
</html>
