<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_Services_default" %>
