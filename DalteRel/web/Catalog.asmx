<%@ WebService Language="C#" Class="DalteRel.Catalog" %>
