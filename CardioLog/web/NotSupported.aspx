<%@ Page Language="C#" AutoEventWireup="true" Inherits="NotSupported" %>
<html><head><title>Not supported</title></head><body style="font-family:verdana;font-size:10pt">This feature is not supported by your edition of CardioLog Lite.</body></html>
