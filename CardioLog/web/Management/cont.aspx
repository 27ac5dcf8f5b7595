<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.Management.cont" %>
<html><head><title>CardioLog</title></head>
<body style="margin:0"><iframe id="contentFrame" name="contentFrame" src="intro.aspx" width="100%" height="100%" frameborder="0"></iframe></body></html>
