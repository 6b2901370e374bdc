<%@ Page Language="C#" AutoEventWireup="true" Inherits="Telvanor.SharePoint2010.OLAPCharts.Drillthrough" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head>
    <title>Drillthrough</title>
</head>
<body style="font-family:Verdana;font-size:9pt">
    <form id="form1" runat="server">
        <div id="LinkPanel" runat="server">
            <a href="#" onclick="window.open(window.location.href + '&PrintView=1'); return false;">Print view</a>
        </div>
        <div id="Filters" runat="server"></div>
        <SharePoint:SPGridView ID="GridView1" runat="server" />
        <div id="TotalPanel" runat="server"></div>
    </form>
</body>
</html>
