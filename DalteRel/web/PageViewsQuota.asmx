<%@ WebService Language="C#" Class="DalteRel.PageViewsQuota" %>
