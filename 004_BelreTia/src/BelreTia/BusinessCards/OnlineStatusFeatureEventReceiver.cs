/*
 * On activation, adds a hidden DateTime field named HarePointOnlineStatus to the user info list of
 * the root web of the site collection the feature belongs to, unless a field with that internal
 * name already exists; the other receiver events do nothing.
 */
using System;
using Microsoft.SharePoint;

namespace BelreTia.BusinessCards
{
    class OnlineStatusFeatureEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            var siteCollection = properties.Feature.Parent as SPSite;
            var userInfoList = siteCollection.RootWeb.SiteUserInfoList;
            try
            {
                // GetFieldByInternalName throws when no field has that internal name, so the catch
                // below is the path that creates the field.
                userInfoList.Fields.GetFieldByInternalName("HarePointOnlineStatus");
            }
            catch
            {
                try
                {
                    // Add returns the internal name SharePoint assigned to the new field, and that
                    // name is used to fetch it.
                    var internalName = userInfoList.Fields.Add("HarePointOnlineStatus", SPFieldType.DateTime, false);
                    var onlineStatusField = userInfoList.Fields.GetFieldByInternalName(internalName) as SPFieldDateTime;
                    onlineStatusField.Hidden = true;
                    onlineStatusField.Update();
                }
                catch (Exception exception)
                {
                    // A failure is only logged, so activation still succeeds without the field.
                    var eventLog = new Diagnostics.LogOS("HarePoint Business Cards");
                    eventLog.WriteError("Can't add online status field to user info list.", exception);
                }
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
