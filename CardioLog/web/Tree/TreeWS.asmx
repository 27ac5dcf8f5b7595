<%@ WebService Language="C#" Class="CardioLog.Tree.TreeWS" %>
