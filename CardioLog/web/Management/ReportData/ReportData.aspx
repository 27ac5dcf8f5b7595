<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_ReportData_ReportData" %>
<html>
<head><title>Reporting Data</title>
<script type="text/javascript">
function ConfirmDelete() {
	if (confirm('Delete the usage data of the period? This cannot be undone.'))
		__doPostBack('btnConfirmDelete', '');
}
// The tree chooser (Tree/treesChooserCont.aspx) hands the chosen item here.
function callFromTree(type, id, title) {
	document.getElementById('txtID').value = id;
	document.getElementById('itemName').value = title;
}
</script>
</head>
<body style="font-family:verdana;font-size:10pt">
	<form id="Form1" runat="server">
		<h3>Reporting data cache</h3>
		<p><asp:CheckBox ID="chkEnableCaching" runat="server" Text="Keep reporting data in the cache" /></p>
		<p>Cache life time in days: <asp:TextBox ID="txtDays" runat="server" /></p>
		<asp:Button ID="btnSave" runat="server" Text="Save" OnClick="Save" />
		<asp:Button ID="btnDeleteCache" runat="server" Text="Delete cache data" OnClick="DeleteReportingDataCache" />
		<p><asp:Label ID="LblError" runat="server" ForeColor="Red" /></p>
		<h3>Raw usage data</h3>
		<p>Period (dd/MM/yyyy-dd/MM/yyyy): <asp:TextBox ID="txtDateRange" runat="server" /></p>
		<p>SharePoint item: <input type="hidden" id="txtID" runat="server" /><input type="text" id="itemName" runat="server" readonly="readonly" />
			<a href="javascript:void window.open('../../Tree/treesChooserCont.aspx', 'chooser', 'width=400,height=500')">Choose...</a></p>
		<p><asp:CheckBox ID="chkLostEvents" runat="server" Text="Lost events (not linked to a SharePoint item)" /></p>
		<asp:Button ID="btnDeleteRaw" runat="server" Text="Delete raw data" OnClick="DeleteRawReportingData" />
		<asp:LinkButton ID="btnConfirmDelete" runat="server" OnClick="ConfirmDelete_Click" style="display:none" />
		<p><asp:Label ID="LblError2" runat="server" ForeColor="Red" /></p>
		<asp:Literal ID="JsScript" runat="server" />
	</form>
</body>
</html>
