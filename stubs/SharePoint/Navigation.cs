// Stand-in for Microsoft.SharePoint.Navigation: the namespace a part's page imports; no part calls
// its navigation nodes, so they hold nothing.
namespace Microsoft.SharePoint.Navigation
{
    public class SPNavigationNode { }
}
