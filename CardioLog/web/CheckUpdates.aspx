<%@ Page Language="C#" AutoEventWireup="true" Inherits="CheckUpdates" %>
<html><body><script type="text/javascript"><%= Redir %></script></body></html>
