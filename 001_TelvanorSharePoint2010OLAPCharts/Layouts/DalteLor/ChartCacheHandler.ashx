<%@ WebHandler Language="C#" Class="Telvanor.SharePoint2010.OLAPCharts.ChartCacheHandler" %>
