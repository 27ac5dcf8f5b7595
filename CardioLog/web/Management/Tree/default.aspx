<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Tree_default" %>
<html>
<head><title>Portal tree</title></head>
<body style="margin:0">
<iframe src="/CardioLogLite/Tree/TreeViewer.aspx" style="width:100%;height:100%;border:0"></iframe>
</body>
</html>
