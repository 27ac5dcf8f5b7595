<%@ Page Language="C#" AutoEventWireup="true" Inherits="ValidateRegCode" %>
<html><body><script type="text/javascript"><%= Redir %></script></body></html>
