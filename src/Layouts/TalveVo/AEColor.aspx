<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<script runat="server">
    bool saved = false;

    /// <summary>
    /// Saves the tile settings into the property bag of the web with the given ID
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST")
            return;
        using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(Request.QueryString["webid"])))
        {
            web.AllProperties["AESMColor"] = Request.Form["color"];
            web.AllProperties["AESMIcon"] = Request.Form["icon"];
            web.AllProperties["AESMIconColor"] = Request.Form["iconcolor"];
            web.Update();
        }
        saved = true;
    }

    string Field(string name)
    {
        return HttpUtility.HtmlAttributeEncode(Request.QueryString[name]);
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <title>Tile Settings</title>
    <script src="/_layouts/15/sp.ui.dialog.js"></script>
</head>
<body style="font:10pt Segoe UI">
<% if (saved) { %>
    <script>SP.UI.ModalDialog.commonModalDialogClose(SP.UI.DialogResult.OK, null);</script>
<% } %>
    <form method="post">
        <p>Tile color (empty: by site template)<br /><input name="color" value="<%= Field("color") %>" /></p>
        <p>Icon (Fluent UI icon name, or an image URL ending in .jpg, .png or .gif)<br /><input name="icon" value="<%= Field("icon") %>" /></p>
        <p>Icon color<br /><input name="iconcolor" value="<%= Field("iconcolor") %>" /></p>
        <input type="submit" value="Save" />
        <input type="button" value="Cancel" onclick="SP.UI.ModalDialog.commonModalDialogClose(SP.UI.DialogResult.cancel, null)" />
    </form>
</body>
</html>
