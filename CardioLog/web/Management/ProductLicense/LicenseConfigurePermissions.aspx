<%@ Page Language="C#" AutoEventWireup="true" Inherits="Management_ProductLicense_LicenseConfigurePermissions" %>
