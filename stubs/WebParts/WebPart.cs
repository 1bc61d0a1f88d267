// Stand-in for ASP.NET's WebPart, compiled into TelvoTor.dll off Windows, where it shadows the
// framework's type: Mono's WebPart throws NotImplementedException when rendered and has no virtual
// CreateEditorParts. It holds only what the web part uses.
namespace System.Web.UI.WebControls.WebParts
{
    public class WebPart : Panel, INamingContainer
    {
        string title = "";

        public virtual string Title
        {
            get { return title; }
            set { title = value; }
        }

        public virtual EditorPartCollection CreateEditorParts()
        {
            return EditorPartCollection.Empty;
        }

        // Hands the part to the page's manager, which keeps its personalized properties.
        protected void SetPersonalizationDirty()
        {
            WebPartManager.GetCurrentWebPartManager(Page).SetPersonalizationDirty(this);
        }
    }
}
