using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace HarePoint.Web.UI
{
    /// <summary>
    /// A drop-down list that puts each run of items with the same "OptionGroup" attribute (see
    /// ListItemExtensions) under one &lt;optgroup&gt;; items without one stand outside any group.
    /// </summary>
    public class DropDownListWithGroups : DropDownList
    {
        protected override void RenderContents(HtmlTextWriter writer)
        {
            string group = null;
            foreach (ListItem item in Items)
            {
                string itemGroup = item.Attributes["OptionGroup"];
                // A group closes whenever the attribute changes, so items of one group split by
                // others give two optgroups with the same label.
                if (itemGroup != group)
                {
                    if (group != null)
                        writer.WriteEndTag("optgroup");
                    if (itemGroup != null)
                    {
                        writer.WriteBeginTag("optgroup");
                        writer.WriteAttribute("label", itemGroup, true);
                        writer.Write(HtmlTextWriter.TagRightChar);
                    }
                    group = itemGroup;
                }
                writer.WriteBeginTag("option");
                if (item.Selected)
                    writer.WriteAttribute("selected", "selected");
                // Value and text are both HTML-encoded.
                writer.WriteAttribute("value", item.Value, true);
                writer.Write(HtmlTextWriter.TagRightChar);
                HttpUtility.HtmlEncode(item.Text, writer);
                writer.WriteEndTag("option");
            }
            // Closes the group left open by the last item.
            if (group != null)
                writer.WriteEndTag("optgroup");
        }
    }
}
