using HarePoint.PasswordChanger;

namespace BelreTia.BusinessCards.Layouts
{
	public partial class CardTemplateHelp : Microsoft.SharePoint.WebControls.LayoutsPageBase
	{
	}
}
