<%@ WebService Language="C#" Class="DalteRel.Events" %>
