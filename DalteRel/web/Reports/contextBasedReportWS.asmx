<%@ WebService Language="C#" Class="DalteRio.Reports.contextBasedReportWS" %>
