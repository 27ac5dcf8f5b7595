<%@ Page Language="C#" AutoEventWireup="true" Inherits="RemoveCache" %>
