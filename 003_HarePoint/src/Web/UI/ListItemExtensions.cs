/*
 * Extension methods that read and write a ListItem's "OptionGroup" attribute, which is the only
 * state they use.
 */
using System.Web.UI.WebControls;

namespace HarePoint.Web.UI
{
    public static class ListItemExtensions
    {
        public static string GetOptionGroup(this ListItem item)
        {
            return item.Attributes["OptionGroup"];
        }

        public static void SetOptionGroup(this ListItem item, string optionGroup)
        {
            item.Attributes.Add("OptionGroup", optionGroup);
        }
    }
}
