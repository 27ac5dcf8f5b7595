<%@ WebService Language="C#" Class="DalteRel.Debug" %>
