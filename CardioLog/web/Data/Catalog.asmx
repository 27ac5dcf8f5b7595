<%@ WebService Language="C#" Class="CardioLog.Data.Catalog" %>
