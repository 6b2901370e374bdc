<%@ Page Language="C#" AutoEventWireup="true" Inherits="Telvanor.SharePoint2010.OLAPCharts.ChartAnalysis" %>
<!DOCTYPE html>
<html>
<head>
    <title>OLAP Chart</title>
    <script type="text/javascript" src="/_layouts/DalteLor/OLAPCharts.js"></script>
</head>
<body style="margin:0px">
    <form id="form1" runat="server">
    </form>
</body>
</html>
