/*
 * Runs setup and cleanup when the site-collection feature is activated, deactivated or upgraded.
 * Activation and upgrade first restore the stored settings, adjust them, stamp the current version
 * and save them. They then make sure the log list exists and recreate the two timer jobs of the
 * web application. Deactivation removes the menu icon feature and the product's web parts from the
 * gallery. It deletes the log list only when the root web's removedata property is "remove". Each
 * entry point creates its own event log writer, and the private helpers write to it.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using HarePoint.PasswordChanger;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarePoint.Diagnostics;
using System.Collections.Generic;
using System.Linq;


namespace HarePoint.PasswordChanger.Features.Feature
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("f2c4d431-f516-43b3-abb6-ea2cbe868f14")]
    public class FeatureEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Assigned at the start of each public entry point, because the private helpers log
        /// through it and there is no constructor that sets it.
        /// </summary>
        private HarePoint.Diagnostics.LogOS eventLog;

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            eventLog = new HarePoint.Diagnostics.LogOS(Globals.ProductTitle, false);

            var parentSite = (properties.Feature.Parent as SPSite);
            var rootWeb = parentSite.RootWeb;

            //obtaining app settings
            AppSettings appSet;
            // Filled from the stored settings, or from a fresh AppSettings when restoring fails,
            // and never read after the try/catch.
            Version oldVersion;
            bool isNewVersion;
            try
            {
                appSet = AppSettings.Restore(parentSite.Url);
                oldVersion = new Version(appSet.Version);
                isNewVersion = (Globals.Version.CompareTo(oldVersion) == 1);
            }
            catch (Exception exc)
            {
                eventLog.WriteError("Can't restore product settings.", exc);
                // If the settings cannot be restored, activation goes on with defaults and counts
                // as a non-upgrade, so the reset branch below runs unless the operation is
                // "Change".
                appSet = new AppSettings();
                oldVersion = new Version(appSet.Version);
                isNewVersion = false;
            }

            //check if it is upgrade or first installation
            var installerOperation = string.Empty;
            // The installer may leave an operation name in the root web properties. ContainsKey is
            // checked first so a missing key leaves the operation empty.
            if (rootWeb.Properties.ContainsKey("harepoint_installer_action_HPC"))
            {
                installerOperation = rootWeb.Properties["harepoint_installer_action_HPC"];
                eventLog.Write(
                    string.Format("Performing following installer operation: {0}",
                                  installerOperation), EventLogEntryType.Information);
            }

            // There are three outcomes. A newer version keeps all settings and only resets
            // InstallationTime. A "Change" operation on the same version keeps everything.
            // Anything else replaces the settings with defaults but carries the old
            // InstallationTime over.
            if (isNewVersion)
            {
                //upgrade - prolong license
                appSet.LicenseInfo.InstallationTime = DateTime.Now;
            }
            else if (installerOperation != "Change")
            {
                //new installation? reset settings
                var installationDate = appSet.LicenseInfo.InstallationTime;
                appSet = new AppSettings();
                appSet.LicenseInfo.InstallationTime = installationDate;
            }

            // The version is stamped on every activation, so the next comparison is against the
            // version that is running now.
            appSet.Version = Globals.Version.ToString();
            appSet.Update(parentSite);

            // Runs after the settings are saved. A failure in CreateLogList is rethrown and aborts
            // activation, but the saved settings remain.
            EnsureLogList(parentSite.RootWeb);

            EnsureJobs(parentSite.WebApplication);

            eventLog.Write(string.Format("Feature {0} activated. Version {1}.",
                                     properties.Definition.Name, Globals.Version),
                                     EventLogEntryType.SuccessAudit);
        }

        /// <summary>
        /// Deletes the first job named like each product job, then registers fresh ones. Every
        /// exception is logged and swallowed, so job problems never stop activation or upgrade.
        /// </summary>
        private void EnsureJobs(SPWebApplication webApp)
        {
            try
            {

                //delete exists jobs
                foreach (SPJobDefinition jobDef in webApp.JobDefinitions)
                {
                    if (string.Equals(jobDef.Name, Globals.NotificationJobName, StringComparison.InvariantCulture))
                    {
                        jobDef.Delete();
                        // Stops after the first match, so only one job of this name is deleted and
                        // the collection is not enumerated after it changed.
                        break;
                    }
                }

                // A second, separate pass, because the first loop leaves as soon as it deletes the
                // notification job.
                foreach (SPJobDefinition jobDef in webApp.JobDefinitions)
                {
                    if (string.Equals(jobDef.Name, Globals.LogJobName, StringComparison.InvariantCulture))
                    {
                        jobDef.Delete();
                        break;
                    }
                }

                //create new jobs
                ExpirationNotificationJob expNotificationJob = new ExpirationNotificationJob(Globals.NotificationJobName, webApp, null,
                                                                         SPJobLockType.Job)
                {
                    Schedule = new SPDailySchedule
                    {
                        BeginHour = 11,
                        EndHour = 12
                    }
                };
                // The notification job runs once a day, in the window between 11:00 and 12:00.
                webApp.JobDefinitions.Ensure(expNotificationJob);

                // The log job runs every hour, at any minute from 0 to 59.
                LogJob logJob = new LogJob(Globals.LogJobName, webApp, null,
                                                                         SPJobLockType.Job)
                {
                    Schedule = new SPHourlySchedule
                    {
                        BeginMinute = 0,
                        EndMinute = 59
                    }
                };
                webApp.JobDefinitions.Ensure(logJob);


            }
            catch (Exception exc)
            {
                eventLog.WriteError("Can't create jobs.", exc);
            }

        }

        /// <summary>
        /// Creates the list only when no list with the title exists, so an existing log list and
        /// its items survive reactivation and upgrade.
        /// </summary>
        private void EnsureLogList(SPWeb spWeb)
        {
            if (spWeb.Lists.TryGetList(Globals.LogListTitle) == null)
            {
                CreateLogList(spWeb);
            }
        }

        private void CreateLogList(SPWeb spWeb)
        {
            try
            {
                // Clears a same-titled list if one exists. RemoveList returns at once when there
                // is none.
                RemoveList(spWeb, Globals.LogListTitle);
                SPListTemplate template = spWeb.ListTemplates[Globals.LogListTemplate];
                Guid listGuid = spWeb.Lists.Add(Globals.LogListTitle, string.Empty, template);
                var logList = spWeb.Lists[listGuid];

                var assembly = Assembly.GetExecutingAssembly().FullName;
                // Binds field add, delete and update events of the new list to the ListReceiver
                // class in this same assembly.
                logList.EventReceivers.Add(
                    SPEventReceiverType.FieldAdding, assembly, "HarePoint.PasswordChanger.ListReceiver");
                logList.EventReceivers.Add(
                    SPEventReceiverType.FieldDeleting, assembly, "HarePoint.PasswordChanger.ListReceiver");
                logList.EventReceivers.Add(
                    SPEventReceiverType.FieldUpdating, assembly, "HarePoint.PasswordChanger.ListReceiver");

                // Locks the list against deletion. RemoveList has to lift this flag before it can
                // delete the list.
                logList.AllowDeletion = false;
                logList.Update();
            }
            catch (Exception exc)
            {
                eventLog.WriteError("Can't create log list.", exc);
                // Rethrown after logging, so a failed list creation fails the calling feature
                // operation.
                throw;
            }
        }

        private void RemoveList(SPWeb spWeb, string title)
        {
            var list = spWeb.Lists.TryGetList(title);
            if (list == null)
            {
                return;
            }
            try
            {
                // The flag is saved with Update before Delete is called, because a list with
                // AllowDeletion off cannot be deleted.
                if (!list.AllowDeletion)
                {
                    list.AllowDeletion = true;
                    list.Update();
                }
                list.Delete();
            }
            catch (Exception exc)
            {
                eventLog.WriteError(string.Format("{0} Can't remove {1} list.", spWeb.Url, title), exc);
                throw;
            }
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            eventLog = new LogOS(Globals.ProductTitle, false);
            var parentSite = (properties.Feature.Parent as SPSite);

            //uninstalling menu icon feature
            try
            {
                // A failure to remove the menu icon feature is only logged, and deactivation goes
                // on.
                parentSite.Features.Remove(Globals.MenuIconFeatureId);
            }
            catch (Exception exc)
            {
                eventLog.WriteError("Can't deactivate menu icon feature.", exc);
            }

            SPList catalog = parentSite.GetCatalog(SPListTemplateType.WebPartCatalog);
            if (catalog != null)
            {
                // Matching files are collected first and deleted after the loop, so catalog.Items
                // is not changed while it is being enumerated.
                var filesForRemove = new List<SPFile>();
                foreach (SPListItem wp in catalog.Items)
                {
                    // Matches by substring of the item name, so any gallery file whose name
                    // contains either web part name is removed.
                    if (wp.Name.Contains("ChangePasswordWebPart") || wp.Name.Contains("ExpirationWarningWebPart"))
                    {
                        filesForRemove.Add(wp.File);
                    }
                }
                foreach (SPFile wp in filesForRemove)
                {
                    wp.Delete();
                }
            }
            else
            {
                eventLog.WriteError("Can't get web part gallery to remove web part.");
            }

            //remove list data only if parameter value is "remove"
            var rootWeb = parentSite.RootWeb;
            // Any other value, or a missing property, keeps the log list and its data.
            if (rootWeb.Properties.ContainsKey("harepoint_installer_removedata_HPC") && rootWeb.Properties["harepoint_installer_removedata_HPC"] ==
                "remove")
            {
                RemoveList(rootWeb, Globals.LogListTitle);
                eventLog.Write(string.Format("{0} Solution data has been removed.", parentSite.Url),
                                         EventLogEntryType.Information);
            }

            eventLog.Write(string.Format("Feature {0} deactivated. Version {1}.",
                                            properties.Definition.Name, Globals.Version),
                                            EventLogEntryType.Information);
        }

        /// <summary>
        /// Unlike activation, upgrading always resets InstallationTime and never resets the
        /// settings to defaults, whatever the version comparison would give.
        /// </summary>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            eventLog = new HarePoint.Diagnostics.LogOS(Globals.ProductTitle, false);
            var parentSite = (properties.Feature.Parent as SPSite);
            //obtaining app settings
            AppSettings appSet;
            try
            {
                appSet = AppSettings.Restore(parentSite.Url);
            }
            catch (Exception exc)
            {
                eventLog.WriteError("Can't restore settings of product.", exc);
                appSet = new AppSettings();
            }

            //upgrade - prolong license
            appSet.LicenseInfo.InstallationTime = DateTime.Now;
            appSet.Version = Globals.Version.ToString();
            appSet.Update(parentSite);

            EnsureLogList(parentSite.RootWeb);
            EnsureJobs(parentSite.WebApplication);
        }

    }
}
