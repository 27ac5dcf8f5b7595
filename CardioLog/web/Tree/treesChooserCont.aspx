<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Tree.treesChooserCont" %>
<html>
<head><title>Choose an item</title></head>
<body style="margin:0">
<iframe src="treesChooser.aspx" style="width:100%;height:100%;border:0"></iframe>
</body>
</html>
