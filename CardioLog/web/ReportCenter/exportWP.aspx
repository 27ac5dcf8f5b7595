<%@ Page Language="C#" AutoEventWireup="true" Inherits="CardioLog.ReportCenter.exportWP" ContentType="text/xml" EnableViewState="false" %><% Response.AddHeader("Content-Disposition", "attachment; filename=\"" + FileName + "\""); %><?xml version="1.0" encoding="utf-8"?>
<WebPart xmlns="http://schemas.microsoft.com/WebPart/v2" id="root" runat="server">
	<Title><%= HttpUtility.HtmlEncode(ControlName) %></Title>
	<FrameType><%= Frameless ? "None" : "Default" %></FrameType>
	<Height><%= Height %></Height>
	<Assembly>Microsoft.SharePoint, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c</Assembly>
	<TypeName>Microsoft.SharePoint.WebPartPages.PageViewerWebPart</TypeName>
	<ContentLink xmlns="http://schemas.microsoft.com/WebPart/v2/PageViewer"><%= HttpUtility.HtmlEncode(ReportURL) %></ContentLink>
</WebPart>
