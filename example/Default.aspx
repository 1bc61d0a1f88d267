<%@ Page Language="C#" %>
<%@ Register TagPrefix="wp" Namespace="System.Web.UI.WebControls.WebParts" Assembly="TelvoTor" %>
<%@ Register TagPrefix="blog" Namespace="TelvoTor" Assembly="TelvoTor" %>
<script runat="server">
    // Edit mode (?edit=1): the page shows the part's editor parts, as SharePoint's tool pane does.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (Request.QueryString["edit"] == "1")
            ToolPane.SetRenderMethodDelegate(delegate(HtmlTextWriter writer, Control container)
            {
                foreach (EditorPart part in Rollup.CreateEditorParts())
                    part.RenderControl(writer);
            });
    }
</script>
<html>
<head><title>Blog rollup</title></head>
<body>
<form runat="server">
<wp:WebPartManager runat="server" />
<blog:SelneTor ID="Rollup" runat="server" NbrItems="5" NbrItemsPerList="3" PageSize="10" More="30" />
<asp:PlaceHolder ID="ToolPane" runat="server" />
</form>
</body>
</html>
