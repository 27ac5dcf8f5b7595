<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Data.exportForm" %>
<html>
<head><title>Export</title></head>
<body>
	<!-- the console's exportToExcel fills these fields with the controls' request and submits the form to Export.aspx -->
	<form id="exportForm" name="exportForm" method="post" action="Export.aspx">
		<input type="hidden" name="format" value="xml" />
		<input type="hidden" name="xml" />
		<input type="hidden" name="username" />
		<input type="hidden" name="entityId" />
		<input type="hidden" name="treeType" />
		<input type="hidden" name="exportTitle" />
		<input type="hidden" name="catchErrors" value="true" />
	</form>
</body>
</html>
