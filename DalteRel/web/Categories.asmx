<%@ WebService Language="C#" Class="DalteRel.Categories" %>
