<%@ Page Language="C#" AutoEventWireup="true" Inherits="test" %>
<html>
<head><title>Server time</title><script type="text/javascript">var serverTime = <%= serverTime.ToString(System.Globalization.CultureInfo.InvariantCulture) %>;</script></head>
<body><form id="form1" runat="server"><div id="serverTime"><%= serverTime.ToString(System.Globalization.CultureInfo.InvariantCulture) %></div></form></body>
</html>
