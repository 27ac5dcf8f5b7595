<%@ Page Language="C#" AutoEventWireup="true" Inherits="CancelConnection" %>
