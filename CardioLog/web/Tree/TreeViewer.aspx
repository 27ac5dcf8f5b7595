<%@ Page Language="C#" AutoEventWireup="true" Inherits="Tree_TreeViewer" %>
<html>
<head><title>Portal tree</title>
<script type="text/javascript" src="../Scripts/tree.js"></script>
</head>
<body>
<script type="text/javascript">var treeType = <%= TreeType %>, userName = '<%= EncodedUserName %>', maxLevels = <%= MaxLevels %>;</script>
<ul id="tree"><%= drawTree() %></ul>
</body>
</html>
