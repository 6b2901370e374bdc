<%@ WebService Language="C#" Class="Telvanor.SharePoint2010.OLAPCharts.DataService" %>
