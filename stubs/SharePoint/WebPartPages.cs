// Stand-in for Microsoft.SharePoint.WebPartPages: SharePoint's web part base and the tool pane
// that hosts editor parts. Mono's System.Web has no web part manager, display modes or zones,
// and its WebPart.Direction throws, so the base gives its subclasses a manager of its own (a page is
// in design mode when its request asks for DisplayMode=Design, else in browse mode) and a Direction
// that does not throw.
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public new SPWebPartManager WebPartManager { get { return new SPWebPartManager(); } }

        public override ContentDirection Direction { get { return ContentDirection.NotSet; } set { } }
    }

    public class SPWebPartManager
    {
        public SPDisplayMode DisplayMode { get { return new SPDisplayMode(); } }
    }

    /// <summary>Design mode (the request's DisplayMode=Design) allows designing the page; browse mode does not.</summary>
    public class SPDisplayMode
    {
        public bool AllowPageDesign
        {
            get { return HttpContext.Current != null && string.Equals(HttpContext.Current.Request.QueryString["DisplayMode"], "Design", StringComparison.OrdinalIgnoreCase); }
        }
    }

    /// <summary>The zone of the editor parts; Cancel leaves edit mode.</summary>
    public class ToolPane : EditorZoneBase
    {
        public ToolPane() { Cancel = new Button { Text = "Cancel" }; }

        public Button Cancel { get; private set; }

        /// <summary>The editor parts of the web part being edited.</summary>
        protected override EditorPartCollection CreateEditorParts()
        {
            return WebPartToEdit == null ? new EditorPartCollection() : WebPartToEdit.CreateEditorParts();
        }
    }
}
