/*
 * A page class derived from the SharePoint layouts page base, with no members of its own.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace HarePoint.BusinessCards.Layouts
{
    public class CardTemplateHelp : LayoutsPageBase
    {
    }
}
