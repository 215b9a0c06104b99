/*
 * Keeps an option-group name on a list item as its OptionGroup attribute; reading returns null
 * when it was never set.
 */
using System.Web.UI.WebControls;

namespace BelreTia.Web.UI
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
