<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_ClearAppCache" %>
<html><head><title>Clear cache</title></head><body style="font-family:verdana;font-size:10pt">The application cache was cleared.</body></html>
