// Stand-in for SharePoint's web part zone (Microsoft.SharePoint.WebPartPages.WebPartZone) holding the
// web parts declared in it. Mono's System.Web has no web part manager or zones and its WebPart.Direction
// throws, so the zone renders each web part's contents itself (RenderContents: by default its child
// controls), leaves out a hidden one, and, as SharePoint does, shows the error of a web part that
// fails to create its controls in its place rather than failing the page.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartZone : Control
    {
        readonly Dictionary<Control, Exception> errors = new Dictionary<Control, Exception>();

        protected override void OnPreRender(EventArgs e)
        {
            foreach (Control part in Controls)
                if (part is System.Web.UI.WebControls.WebParts.WebPart)
                    try { part.FindControl("-"); }   // creates its child controls
                    catch (Exception error) { errors[part] = error; part.Visible = false; }
            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Control control in Controls)
            {
                var part = control as System.Web.UI.WebControls.WebParts.WebPart;
                if (part == null) control.RenderControl(writer);
                else if (errors.ContainsKey(part)) writer.Write("<div class=\"ms-webpart\">Web Part Error: {0}</div>", HttpUtility.HtmlEncode(errors[part].Message));
                else if (!part.Hidden)
                {
                    writer.Write("<div class=\"ms-webpart\">");
                    renderContents.Invoke(part, new object[] { writer });
                    writer.Write("</div>");
                }
            }
        }
    }
}
