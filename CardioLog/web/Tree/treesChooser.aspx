<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Tree.treesChooser" %>
<html>
<head><title>Choose an item</title>
<script type="text/javascript" src="../Scripts/tree.js"></script>
</head>
<body>
<div id="errorDiv" runat="server"></div>
<script type="text/javascript">var treeType = <%= TreeType %>, userName = '<%= EncodedUserName %>', maxLevels = <%= MaxLevels %>;</script>
<ul id="tree"><%= drawTree() %></ul>
</body>
</html>
