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
<asp:PlaceHolder ID="phReport" runat="server">
<table class="filters">
<tr><td>Time frame: <select id="timeFrame" runat="server"><option value="0"><%= HttpUtility.HtmlEncode(TimeFrameTitle) %></option></select></td>
<td><asp:Label ID="sourceFilterLabel" runat="server" />
<asp:PlaceHolder ID="phSourceFilter" runat="server"><select id="sourceSelect" runat="server"></select> <%= SourcesFilter %></asp:PlaceHolder>
<asp:PlaceHolder ID="phUrlFilter" runat="server"><input type="text" id="sourceUrlInput" runat="server" /></asp:PlaceHolder></td>
<td><asp:Label ID="sourceTypeFilterLabel" runat="server" Visible="false" Text="Type: " /><asp:Image ID="typeBlankImg" runat="server" ImageUrl="../images/Lite/blank.gif" Visible="false" />
<asp:PlaceHolder ID="phTypeFilter" runat="server" Visible="false"><select id="typeSelect" runat="server"></select></asp:PlaceHolder></td>
<td><asp:Label ID="ADFilterLabel" runat="server" Text="Users and Groups: " />
<asp:PlaceHolder ID="phADFilter" runat="server"><select id="groupSelect" runat="server"></select> <%= UsersAndGroupsFilter %></asp:PlaceHolder></td></tr>
</table>
</asp:PlaceHolder>
<table id="graphHelp" style="display:none"><tr><td><asp:Label ID="sourceFilterChartHelpLabel" runat="server" /><asp:Label ID="lbl1" runat="server" /><asp:PlaceHolder ID="sourceTypeFilterChartHelpLabel" runat="server" Visible="false">Type</asp:PlaceHolder><asp:Label ID="ADFilterChartHelpLabel" runat="server" /></td></tr><tr><td id="graphDesc"></td></tr><tr><td id="chartAbout"></td></tr></table>
<table id="tableHelp" style="display:none"><tr><td><asp:Label ID="sourceFilterTableHelpLabel" runat="server" /><asp:Label ID="lbl2" runat="server" /><asp:PlaceHolder ID="sourceTypeFilterTableHelpLabel" runat="server" Visible="false">Type</asp:PlaceHolder><asp:Label ID="ADFilterTableHelpLabel" runat="server" /></td></tr><tr><td id="tableDesc"></td></tr><tr><td id="tableAbout"></td></tr></table>
<table width="100%"><tr id="ReportTR" runat="server"></tr></table>
</form>
<script type="text/javascript">var reportId = '<%= ReportId %>', userName = '<%= EncodedUserName %>', isWebPart = <%= IsWebPartPage %>;</script>
</body>
</html>
