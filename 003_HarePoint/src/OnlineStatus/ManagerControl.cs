/*
 * Writes the current time into the signed-in user's HarePointOnlineStatus field in the site
 * collection's user information list each time the control loads. The write runs with elevated
 * privileges on a newly opened site, with unsafe updates allowed for its duration and the previous
 * setting restored afterwards. Any failure to read or save the item is swallowed, so the page
 * still renders.
 */
using System;
using Microsoft.SharePoint;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace HarePoint.OnlineStatus
{
    public class ManagerControl : WebControl
    {
        public const string OnlineStatusFieldName = "HarePointOnlineStatus";
        protected override void OnLoad(EventArgs e)
        {
            // Anonymous requests have no current user and record nothing.
            if (SPContext.Current.Web.CurrentUser == null) return;
            // The site and user IDs are read before elevating because objects taken from SPContext
            // keep the caller's identity, while the new SPSite opened inside the delegate runs
            // with the elevated one.
            Guid siteCollectionId = SPContext.Current.Site.ID;
            int userId = SPContext.Current.Web.CurrentUser.ID;
            SPSecurity.RunWithElevatedPrivileges(delegate
                                                     {
                                                         using (var site = new SPSite(siteCollectionId))
                                                         {
                                                             bool oldUnsafeUpdateValue = site.RootWeb.AllowUnsafeUpdates;
                                                             site.RootWeb.AllowUnsafeUpdates = true;
                                                             SPListItem item = null;
                                                             try
                                                             {
                                                                 item = site.RootWeb.SiteUserInfoList.GetItemByIdSelectedFields(userId, new[] { OnlineStatusFieldName });
                                                             }
                                                             catch
                                                             {
                                                             }
                                                             if (item != null)
                                                             {
                                                                 item[OnlineStatusFieldName] = DateTime.Now;
                                                                 try
                                                                 { item.SystemUpdate(); }
                                                                 catch { }
                                                             }
                                                             site.RootWeb.AllowUnsafeUpdates = oldUnsafeUpdateValue;
                                                         }
                                                     });
        }
    }
}
