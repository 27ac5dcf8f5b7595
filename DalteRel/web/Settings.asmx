<%@ WebService Language="C#" Class="DalteRel.Settings" %>
