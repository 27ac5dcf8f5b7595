<%@ Page Language="C#" AutoEventWireup="false" Inherits="SPSAgent.tunnel" %>
