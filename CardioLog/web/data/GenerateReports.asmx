<%@ WebService Language="C#" Class="CardioLog.Data.GenerateReports1" %>
