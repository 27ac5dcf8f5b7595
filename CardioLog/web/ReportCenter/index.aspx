<%@ Page Language="C#" AutoEventWireup="true" Inherits="ReportCenter_index" %>
<html>
<head>
<title><%= HttpUtility.HtmlEncode(ReportName) %></title>
<script type="text/javascript" src="../Scripts/reportCenter.js"></script>
</head>
<body>
<form id="Form1" runat="server">
<textarea id="currentPreferences" runat="server" style="display:none"></textarea>
<asp:PlaceHolder ID="phError" runat="server" Visible="false">
<table><tr><td id="messageText" runat="server" class="errorText"><asp:Label ID="LblErrorText" runat="server" /></td></tr></table>
</asp:PlaceHolder>
<asp:PlaceHolder ID="phReport" runat="server"><h3><%= HttpUtility.HtmlEncode(ReportName) %></h3></asp:PlaceHolder>
<table class="filters">
<tr><td>Time frame: <select id="timeFrame" runat="server" onchange="timeFrameChanged(this)"><option value="30d">Last 30 days</option><option value="range">Date range...</option></select> <%= HttpUtility.HtmlEncode(TimeFrameTitle) %></td>
<td><asp:Label ID="sourceFilterLabel" runat="server" />
<asp:PlaceHolder ID="phSourceFilter" runat="server"><select id="sourceSelect" runat="server" onchange="sourceChanged(this)"><option value="all">All</option><option value="chosen">Chosen</option><option value="choose">Choose...</option></select> <%= SourcesFilter %></asp:PlaceHolder>
<asp:PlaceHolder ID="phUrlFilter" runat="server"><input type="text" id="sourceUrlInput" runat="server" onchange="urlChanged(this)" /></asp:PlaceHolder></td>
<td><asp:Label ID="sourceTypeFilterLabel" runat="server" Visible="false" Text="Type: " /><asp:Image ID="typeBlankImg" runat="server" ImageUrl="../images/Lite/blank.gif" Visible="false" />
<asp:PlaceHolder ID="phTypeFilter" runat="server" Visible="false"><select id="typeSelect" runat="server" onchange="setFilters({ customparam0: this.value })"></select></asp:PlaceHolder></td>
<td><asp:Label ID="ADFilterLabel" runat="server" Text="Users and Groups: " />
<asp:PlaceHolder ID="phADFilter" runat="server"><select id="groupSelect" runat="server" onchange="groupChanged(this)"><option value="all">All</option><option value="chosen">Chosen</option><option value="choose">Choose...</option></select> <%= UsersAndGroupsFilter %></asp:PlaceHolder></td></tr>
</table>
<table id="graphHelp" style="display:none"><tr><td><asp:Label ID="sourceFilterChartHelpLabel" runat="server" /><asp:Label ID="lbl1" runat="server" /><asp:PlaceHolder ID="sourceTypeFilterChartHelpLabel" runat="server" Visible="false">Type</asp:PlaceHolder><asp:Label ID="ADFilterChartHelpLabel" runat="server" /></td></tr><tr><td id="graphDesc"></td></tr><tr><td id="chartAbout"></td></tr></table>
<table id="tableHelp" style="display:none"><tr><td><asp:Label ID="sourceFilterTableHelpLabel" runat="server" /><asp:Label ID="lbl2" runat="server" /><asp:PlaceHolder ID="sourceTypeFilterTableHelpLabel" runat="server" Visible="false">Type</asp:PlaceHolder><asp:Label ID="ADFilterTableHelpLabel" runat="server" /></td></tr><tr><td id="tableDesc"></td></tr><tr><td id="tableAbout"></td></tr></table>
<table width="100%"><tr id="ReportTR" runat="server"></tr></table>
</form>
<script type="text/javascript">var reportId = '<%= ReportId %>', userName = '<%= EncodedUserName %>', isWebPart = <%= IsWebPartPage %>, rootId = "<%= RootId %>";
var filters = { timeframe: "<%= TimeFramePref %>", timeinterval: "<%= TimeInterval %>", timeframe_START: "<%= TimeFrameStart %>", timeframe_END: "<%= TimeFrameEnd %>",
	timeframe_TITLE: "<%= TimeFrameTitle %>", entityid: "<%= SourceId %>", entityname: "<%= SourceName %>", entitytree: "<%= SourceTree %>", entityurl: "<%= SourceUrl %>",
	customparam0: "<%= SourceType %>", aduser: "<%= ADUserId %>", adusername: "<%= ADUserName %>", adgroup: "<%= ADGroupId %>", adgroupname: "<%= ADGroupName %>" };
initFilters();</script>
</body>
</html>
