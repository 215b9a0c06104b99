/*
 * Stamps the signed-in user's entry in the site user information list with the current time on
 * each page load, marking them as recently active. The lookup and write run elevated against a
 * freshly opened site, and any failure to find or save the item is ignored.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace BelreTia.OnlineStatus
{
    public class ManagerControl : WebControl
    {
        public const string OnlineStatusFieldName = "HarePointOnlineStatus";

        protected override void OnLoad(EventArgs e)
        {
            if (SPContext.Current.Web.CurrentUser == null)
                return;
            // The IDs are read from the current context before elevating, because elevated code
            // has to open its own SPSite to act with the elevated account.
            var sg = SPContext.Current.Site.ID;
            var userId = SPContext.Current.Web.CurrentUser.ID;
            SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(delegate()
            {
                using (var elevatedSite = new SPSite(sg))
                {
                    var originalAllowUnsafeUpdates = elevatedSite.RootWeb.AllowUnsafeUpdates;
                    // Unsafe updates are allowed for the write and the earlier value is put back
                    // afterwards; both catch blocks let the restore line still run.
                    elevatedSite.RootWeb.AllowUnsafeUpdates = true;
                    SPListItem spUserItem = null;
                    try
                    {
                        var query = new SPQuery
                        {
                            ItemIdQuery = true,
                            Query = String.Format("<Where><Eq><FieldRef Name=\"ID\" /><Value Type=\"Integer\">{0}</Value></Eq></Where>",
                                              userId),
                            ViewFields = String.Format("<FieldRef Name=\"{0}\" />", OnlineStatusFieldName)
                        };
                        var items = elevatedSite.RootWeb.SiteUserInfoList.GetItems(query);
                        if (items.Count != 0)
                            spUserItem = items[0];
                    }
                    catch
                    {
                    }

                    if (spUserItem != null)
                    {
                        spUserItem[OnlineStatusFieldName] = DateTime.Now;
                        try
                        {
                            // SystemUpdate saves the field without changing the item's Modified or
                            // Modified By values or adding a version.
                            spUserItem.SystemUpdate();
                        }
                        catch
                        {
                        }
                    }
                    elevatedSite.RootWeb.AllowUnsafeUpdates = originalAllowUnsafeUpdates;
                }
            }));
        }
    }
}
