<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.CLPage.cont" %>
<html><head><title>CardioLog</title></head>
<body style="margin:0"><iframe id="pageFrame" name="pageFrame" src="<%= HttpUtility.HtmlAttributeEncode(Request.QueryString["url"] ?? "about:blank") %>" width="100%" height="100%" frameborder="0"></iframe></body></html>
