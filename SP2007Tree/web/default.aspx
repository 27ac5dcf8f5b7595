<%@ Page Language="C#" AutoEventWireup="true" Inherits="_default" %>
