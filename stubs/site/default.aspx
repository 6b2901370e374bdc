<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The example site's web part page. It does SharePoint's part and no more: it adds the page's web parts from the web part store of the SharePoint stand-in, and the form digest its posts carry. --%>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        foreach (WebPart webPart in SPContext.Current.Web.GetFile(Request.Path).GetLimitedWebPartManager(PersonalizationScope.Shared).WebParts)
        {
            WebParts.Controls.Add(webPart);
        }
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>Telvanor OLAP Charts example site</title>
</head>
<body>
    <form id="form1" runat="server">
        <SharePoint:FormDigest runat="server" />
        <div id="WebParts" runat="server"></div>
    </form>
</body>
</html>
