/*
 * Sets up and removes the product for a site collection. On activation it restores the stored
 * settings and compares their version with Globals.Version. On an upgrade it keeps the settings
 * and makes sure the property list exists. Otherwise it resets the settings to defaults, keeping
 * the installation time, and rebuilds the property list. On deactivation it deletes the product's
 * web parts from the gallery and removes the child features, and it deletes the property list only
 * when the root web carries the removal flag. Both paths turn on AllowUnsafeUpdates on the root
 * web and restore the earlier value at the end.
 */
using System;
using System.Linq;
using HarePoint.Extensions;
using BelreTia.Diagnostics;

namespace BelreTia.BusinessCards
{
    class SiteCollectionFeatureEventReceiver : Microsoft.SharePoint.SPFeatureReceiver
    {
        /// <summary>
        /// Created at the start of each activation and each deactivation. The helper methods log
        /// through it, so they must run after it is set.
        /// </summary>
        private LogOS eventLog;

        public override void FeatureActivated(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
            eventLog = new LogOS("HarePoint Business Cards");
            var siteCollection = properties.Feature.Parent as Microsoft.SharePoint.SPSite;
            var spWeb = siteCollection.RootWeb;
            var allowUnsafeUpdates = spWeb.AllowUnsafeUpdates;
            spWeb.AllowUnsafeUpdates = true;

            AppSettings settings = null;
            bool upgrade;
            try
            {
                settings = AppSettings.Restore(siteCollection);
                // Example: a stored "1.1.1000.0" is older than 1.1.1171.838, so upgrade is true;
                // an equal or newer stored version gives false. A missing or unparsable stored
                // version throws here and ends in the catch.
                upgrade = Globals.Version.CompareTo(new Version(settings.Version)) > 0;
            }
            catch (Exception exception)
            {
                eventLog.WriteError("Can't restore product properties.", exception);
                settings = AppSettings.GetDefaultSiteSettings(siteCollection);
                upgrade = false;
            }
            if (upgrade)
            {
                // An upgrade keeps the stored settings but sets the installation time to now, and
                // leaves an existing property list as it is.
                settings.LicenseInfo.InstallationTime = DateTime.Now;
                EnsurePropertyList(spWeb);
            }
            else
            {
                // Any other case keeps the earlier installation time when one was stored, then
                // replaces the whole settings object with defaults.
                var installationTime = settings.LicenseInfo == null ? DateTime.Now : settings.LicenseInfo.InstallationTime;
                settings = AppSettings.GetDefaultSiteSettings(siteCollection);
                settings.LicenseInfo.InstallationTime = installationTime;
                // Deletes any existing property list first, so changes users made to it are lost.
                CreatePropertyList(spWeb);
            }
            // The current version is stored on both paths, so a later activation of the same build
            // takes the non-upgrade path.
            settings.Version = Globals.Version.ToString();
            settings.Update(siteCollection);

            spWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
        }

        public override void FeatureDeactivating(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
            eventLog = new LogOS("HarePoint Business Cards");
            var siteCollection = properties.Feature.Parent as Microsoft.SharePoint.SPSite;
            var spWeb = siteCollection.RootWeb;
            var allowUnsafeUpdates = spWeb.AllowUnsafeUpdates;
            spWeb.AllowUnsafeUpdates = true;

            RemoveWebParts(siteCollection, "HarePointBusinessCardsWebPart");
            RemoveChildFeatures(siteCollection);

            // The list is deleted only when this root web property is exactly "remove". Otherwise
            // the list survives deactivation, and a later upgrade keeps it through
            // EnsurePropertyList.
            if (spWeb.Properties.ContainsKey("harepoint_installer_removedata_HBC") && spWeb.Properties["harepoint_installer_removedata_HBC"] == "remove")
            {
                RemoveList(spWeb, Globals.PropertyListTitle);
            }

            spWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
        }

        public override void FeatureInstalled(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(Microsoft.SharePoint.SPFeatureReceiverProperties properties)
        {
        }

        private void RemoveWebParts(Microsoft.SharePoint.SPSite siteCollection, params string[] webPartsNames)
        {
            var spWebPartCatalog = siteCollection.GetCatalog(Microsoft.SharePoint.SPListTemplateType.WebPartCatalog);
            if (spWebPartCatalog == null)
            {
                eventLog.WriteError("Can't get web part gallery to delete web part.", null);
                return;
            }
            // Names are matched by substring, so every gallery item whose name contains one of the
            // given strings is deleted.
            var webParts = spWebPartCatalog.Items.Cast<Microsoft.SharePoint.SPListItem>().Where(webPart => webPartsNames.Any(webPartName => webPart.Name.Contains(webPartName)));
            foreach (var webPart in webParts.Select(webPart => webPart.File))
            {
                webPart.Delete();
            }
        }

        private void RemoveChildFeatures(Microsoft.SharePoint.SPSite siteCollection)
        {
            if (siteCollection.Features.Contains(Globals.OnlineStatusFeatureGuid))
            {
                // Failures here, and for each web below, are logged and skipped, so one failure
                // does not stop the rest.
                try
                {
                    siteCollection.Features.Remove(Globals.OnlineStatusFeatureGuid);
                }
                catch (Exception exception)
                {
                    eventLog.WriteError(string.Format("{0} Can't remove online status feature.", siteCollection.Url), exception);
                }
            }
            foreach (Microsoft.SharePoint.SPWeb web in siteCollection.AllWebs)
            {
                try
                {
                    if (web.Features.Contains(Globals.SiteFeatureGuid))
                    {
                        web.Features.Remove(Globals.SiteFeatureGuid);
                    }
                }
                catch (Exception exception)
                {
                    eventLog.WriteError(string.Format("{0} Can't remove site feature.", web.Url), exception);
                }
                // Each web from AllWebs is opened for this loop and is disposed here once its
                // feature has been handled.
                if (web != null)
                    web.Dispose();
            }
        }

        private void EnsurePropertyList(Microsoft.SharePoint.SPWeb spWeb)
        {
            var propertyList = spWeb.Lists.TryGetList(Globals.PropertyListTitle);
            if (propertyList == null)
            {
                CreatePropertyList(spWeb);
            }
        }

        private void CreatePropertyList(Microsoft.SharePoint.SPWeb spWeb)
        {
            try
            {
                RemoveList(spWeb, Globals.PropertyListTitle);

                // The template is found by its display name in the root web.
                var template = spWeb.ListTemplates[Globals.PropertyListTemplate];
                Guid id = spWeb.Lists.Add(Globals.PropertyListTitle, "", template);
                var propertyList = spWeb.Lists[id];
                foreach (var property in PropertyCollection.DefaultPropertyCollection)
                {
                    var propertyItem = propertyList.Items.Add();
                    propertyItem["Title"] = property.DisplayName;
                    propertyItem["InternalName"] = property.ToString();
                    propertyItem.Update();
                }
                // Protects the list from deletion; RemoveList turns this flag back on before it
                // deletes the list.
                propertyList.AllowDeletion = false;
                propertyList.Update();
            }
            catch (Exception exception)
            {
                eventLog.WriteError("Can't create property list.", exception);
                // Rethrown after logging, so a failure here fails the activation.
                throw;
            }
        }

        private void RemoveList(Microsoft.SharePoint.SPWeb spWeb, string title)
        {
            var list = spWeb.Lists.TryGetList(title);
            if (list == null)
                return;
            try
            {
                // A list with AllowDeletion off cannot be deleted, so the flag is turned on first.
                if (!list.AllowDeletion)
                {
                    list.AllowDeletion = true;
                    list.Update();
                }
                list.Delete();
            }
            catch (Exception exception)
            {
                eventLog.WriteError(string.Format("{0} Can't remove {1} list.", spWeb.Url, title), exception);
                // Rethrown, so a failed delete stops CreatePropertyList before a new list is
                // added.
                throw;
            }
        }
    }
}
