/*
 * Sets up, upgrades and tears down a site collection's product data as the feature changes state.
 * Each of the three event handlers creates the event log, takes the root web of the owning site
 * collection, raises AllowUnsafeUpdates while it writes, and puts the previous value back at the
 * end. Activation and upgrade load the stored AppSettings and then either keep them or reset them.
 * They also make sure the property list exists through EnsurePropertyList, or rebuild it through
 * CreatePropertyList, and then save the running product version. Deactivation deletes matching web
 * part files, removes the child features, and deletes the property list only when the root web's
 * property bag asks for it.
 */
namespace HarePoint.BusinessCards.Features.SiteCollectionFeature
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Security;
    using HarePoint.Diagnostics;
    using HarePoint.Extensions;

    /// <summary>
    /// This class handles events raised during feature activation, deactivation and upgrade.
    /// </summary>
    [Guid("b78c2fe8-4746-44cc-b53d-202b0b8792f3")]
    public class SiteCollectionFeatureEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Assigned at the start of every event handler; the private helpers log through it, so
        /// they may only run after a handler has set it.
        /// </summary>
        private LogOS eventLog;

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            eventLog = new LogOS(Globals.ProductTitle);
            SPSite siteCollection = properties.Feature.Parent as SPSite;
            SPWeb spWeb = siteCollection.RootWeb;

            #region check and update property list

            // The caller's value is kept and restored after the writes; while it is raised, the
            // list writes below are accepted without form digest validation.
            bool unsafeUpdates = spWeb.AllowUnsafeUpdates;
            spWeb.AllowUnsafeUpdates = true;

            AppSettings settings = null;
            bool upgrade;

            try
            {
                settings = AppSettings.Restore(siteCollection);
                // Upgrade is true only when the running version is newer than the stored one: a
                // stored 1.1.1000.0 against 1.1.1171.838 compares greater than zero, while an
                // equal stored version gives zero and takes the reset path.
                upgrade = Globals.Version.CompareTo(new Version(settings.Version)) > 0;
            }
            catch (Exception ex)
            {
                eventLog.WriteError("Can't restore product properties.", ex);
                // Control lands here when the settings cannot be restored or their version string
                // cannot be parsed by Version; defaults replace the settings and the reset path
                // below runs.
                settings = AppSettings.GetDefaultSiteSettings(siteCollection);
                upgrade = false;
            }

            if (upgrade)
            {
                // An upgrade keeps the stored settings and the existing list items; it only
                // restarts the installation time and adds the list if it is gone.
                settings.LicenseInfo.InstallationTime = DateTime.Now;
                EnsurePropertyList(spWeb);
            }
            else
            {
                // The earlier installation time survives the reset to defaults when license data
                // exists; otherwise the current time is used.
                DateTime time = settings.LicenseInfo == null ? DateTime.Now : settings.LicenseInfo.InstallationTime;
                settings = AppSettings.GetDefaultSiteSettings(siteCollection);
                settings.LicenseInfo.InstallationTime = time;
                // Any existing property list is deleted first, so its items return to the
                // defaults.
                CreatePropertyList(spWeb);
            }

            // Stamping the running version means a later activation of the same build compares
            // equal and takes the reset path.
            settings.Version = Globals.Version.ToString();
            settings.Update(siteCollection);

            spWeb.AllowUnsafeUpdates = unsafeUpdates;

            #endregion
        }


        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            eventLog = new LogOS(Globals.ProductTitle);
            SPSite siteCollection = properties.Feature.Parent as SPSite;
            SPWeb spWeb = siteCollection.RootWeb;

            #region remove web parts

            bool unsafeUpdates = spWeb.AllowUnsafeUpdates;
            spWeb.AllowUnsafeUpdates = true;

            // Deletes every gallery file whose item name contains this fragment, so variously
            // suffixed web part files are removed as well.
            RemoveWebParts(siteCollection, "HarePointBusinessCardsWebPart");

            #endregion

            RemoveChildFeatures(siteCollection);

            // The property list is deleted only when the root web property bag holds the value
            // remove under this key; otherwise the list and its items stay in place for a later
            // activation.
            if (spWeb.Properties.ContainsKey("harepoint_installer_removedata_HBC") &&
                spWeb.Properties["harepoint_installer_removedata_HBC"] == "remove")
            {
                RemoveList(spWeb, Globals.PropertyListTitle);
            }

            spWeb.AllowUnsafeUpdates = unsafeUpdates;
        }

        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            eventLog = new LogOS(Globals.ProductTitle);
            SPSite siteCollection = properties.Feature.Parent as SPSite;
            SPWeb spWeb = siteCollection.RootWeb;

            #region check and update property list

            bool unsafeUpdates = spWeb.AllowUnsafeUpdates;
            spWeb.AllowUnsafeUpdates = true;

            AppSettings settings = null;
            
            try
            {
                settings = AppSettings.Restore(siteCollection);
            }
            catch (Exception ex)
            {
                eventLog.WriteError("Can't restore product properties.", ex);
                settings = AppSettings.GetDefaultSiteSettings(siteCollection);
            }

            // Unlike activation, an upgrade never resets the settings or the list items: the list
            // is only created when missing, and the installation time restarts.
            EnsurePropertyList(spWeb);
            settings.LicenseInfo.InstallationTime = DateTime.Now;

            settings.Version = Globals.Version.ToString();
            settings.Update(siteCollection);

            spWeb.AllowUnsafeUpdates = unsafeUpdates;

            #endregion
        }

        private void RemoveWebParts(SPSite siteCollection, params string[] webPartsNames)
        {
            // When the web part gallery cannot be obtained, the error is logged and no file is
            // deleted.
            SPList webPartList = siteCollection.GetCatalog(SPListTemplateType.WebPartCatalog);

            if (webPartList == null)
            {
                eventLog.WriteError("Can't get web part gallery to delete web part.", null);
                return;
            }

            // Matching uses string.Contains, which is case-sensitive, against each given fragment;
            // a single match is enough to select the item's file.
            var webParts = from SPListItem webPart in webPartList.Items
                           where webPartsNames.Any(webPartName => webPart.Name.Contains(webPartName))
                           select webPart.File;

            foreach (SPFile webPart in webParts)
            {
                webPart.Delete();
            }
        }


        /// <summary>
        /// Removal failures are logged and swallowed, so deactivation goes on, and one failing web
        /// does not stop the others.
        /// </summary>
        private void RemoveChildFeatures(SPSite siteCollection)
        {
            if (siteCollection.Features.Contains(Globals.OnlineStatusFeatureGuid))
            {
                try
                {
                    siteCollection.Features.Remove(Globals.OnlineStatusFeatureGuid);
                }
                catch (Exception ex)
                {
                    eventLog.WriteError(string.Format("{0} Can't remove online status feature.", siteCollection.Url), ex);
                }
            }

            // Each SPWeb handed out by AllWebs is a new object that the caller must dispose; the
            // finally block does this whether or not the removal failed.
            foreach (SPWeb web in siteCollection.AllWebs)
            {
                try
                {
                    if (web.Features.Contains(Globals.SiteFeatureGuid))
                    {
                        web.Features.Remove(Globals.SiteFeatureGuid);
                    }
                }
                catch (Exception ex)
                {
                    eventLog.WriteError(string.Format("{0} Can't remove site feature.", web.Url), ex);
                }
                finally
                {
                    if (web != null)
                    {
                        web.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the list only when it is absent and keeps existing items; CreatePropertyList, by
        /// contrast, always rebuilds the list.
        /// </summary>
        private void EnsurePropertyList(SPWeb spWeb)
        {
            if (spWeb.Lists.TryGetList(Globals.PropertyListTitle) == null)
            {
                CreatePropertyList(spWeb);
            }
        }

        private void CreatePropertyList(SPWeb spWeb)
        {
            try
            {
                RemoveList(spWeb, Globals.PropertyListTitle);
                SPListTemplate listTemplate = spWeb.ListTemplates[Globals.PropertyListTemplate];
                Guid listGuid = spWeb.Lists.Add(Globals.PropertyListTitle, "", listTemplate);
                SPList list = spWeb.Lists[listGuid];
                // Adds one item per default property, storing its display name and, as the
                // internal name, its string form.
                foreach(var property in PropertyCollection.DefaultPropertyCollection)
                {
                    SPListItem item = list.Items.Add();
                    item["DisplayName"] = property.DisplayName;
                    item["InternalName"] = property.ToString();
                    item.Update();
                }
                // With AllowDeletion off the list cannot be deleted as is; RemoveList switches the
                // flag back on before deleting.
                list.AllowDeletion = false;
                list.Update();
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so a failed list build fails the feature
                // event.
                eventLog.WriteError("Can't create property list.", ex);
                throw;
            }
        }



        private void RemoveList(SPWeb spWeb, string title)
        {
            // TryGetList returns null for a missing list, so removal does nothing in that case.
            SPList list = spWeb.Lists.TryGetList(title);
            if (list != null)
            {
                try
                {
                    // CreatePropertyList leaves this flag off, so it is switched on and saved
                    // before Delete is called.
                    if (!list.AllowDeletion)
                    {
                        list.AllowDeletion = true;
                        list.Update();
                    }
                    list.Delete();
                }
                catch (Exception ex)
                {
                    eventLog.WriteError(string.Format("{0} Can't remove {1} list.", spWeb.Url, title), ex);
                    throw;
                }
            }
        }
    }

}
