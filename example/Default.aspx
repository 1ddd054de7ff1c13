<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="System.Web.UI.WebControls.WebParts" Assembly="TalveVo" %>
<%@ Register TagPrefix="TalveVo" Namespace="TalveVo" Assembly="TalveVo" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<script runat="server">
    // Mono's EditorPart can't run PreRender outside an EditorZone: the editor parts are rendered here
    string EditorParts()
    {
        StringWriter html = new StringWriter();
        if (Request.QueryString["ControlMode"] == "Edit")
            foreach (EditorPart part in Sitemap.CreateEditorParts())
                part.RenderControl(new HtmlTextWriter(html));
        return html.ToString();
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>TalveVo example</title>
    <script src="/_layouts/15/sp.ui.dialog.js"></script>
</head>
<body>
    <form runat="server">
        <WebPartPages:WebPartManager ID="WebPartManager" runat="server" />
        <TalveVo:ZalsaZo ID="Sitemap" runat="server" Title="Sitemap" ChartType="Tree" ExpandNodes="1" Options="symbols=1" />
        <%= EditorParts() %>
    </form>
</body>
</html>
