<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_intro" %>
<html><head><title>Management</title></head><body style="font-family:verdana;font-size:10pt">
<h3>CardioLog Lite Management</h3><p>Choose an item in the tree to manage services, url mappings, reporting data, monitoring and licensing.</p></body></html>
