<%@ Page Language="C#" AutoEventWireup="true" Inherits="Monitor_Test_TestSP2007Adaptor" %>
