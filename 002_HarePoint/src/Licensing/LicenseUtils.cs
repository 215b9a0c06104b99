/*
 * Counts a site collection's users for a People license on a background thread with elevated
 * privileges and stores the result with the settings. Active site users are resolved, groups, app
 * principals and system accounts dropped, disabled accounts excluded, and the settings' user
 * filter applied; Licensed is set if the total fits the license count. Disabled accounts are
 * fetched once per domain or machine, from Active Directory over LDAP or from local accounts over
 * WinNT, and sorted for binary search. Directory errors are swallowed, so an unreachable directory
 * yields no disabled accounts.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using HarePoint.PasswordChanger;
using Microsoft.SharePoint;

namespace HarePoint.Licensing
{
    /// <summary>
    /// Contains methods that performs license-related job.
    /// </summary>
    internal static class LicenseUtils
    {
        /// <summary>
        /// Performs license check for HarePoint.PasswordChange in elevated mode.
        /// </summary>
        public static void CheckLicense(string siteCollectionUrl)
        {
            // Fire and forget: the caller does not wait, and the outcome is visible only after
            // settings are restored again.
            new Thread(CheckLicenseHelper).Start(siteCollectionUrl);
        }

        /// <summary>
        /// Performs license check for the given site collection url with elevated rights.
        /// </summary>
        static void CheckLicenseHelper(object objAppSettings)
        {
            // Elevation lets user lookup and the settings update run whatever the current user's
            // rights.
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                var url = objAppSettings as string;
                using (SPSite spSite = new SPSite(url))
                {
                    var settings = AppSettings.Restore(spSite.Url);
                    // Only People licenses are counted; reading Type classifies the restored keys
                    // first.
                    if (settings.LicenseInfo.Type == LicenseType.People)
                        using (SPWeb spWeb = spSite.OpenWeb())
                        {
                            // For example 12 counted users with Count 10 stores Licensed false.
                            settings.LicenseInfo.Licensed = CountSiteUsers(spWeb, settings) <= settings.LicenseInfo.Count;
                            // Updating LastCheck keeps the Licensed getter from starting another
                            // check for a day.
                            settings.LicenseInfo.LastCheck = DateTime.Now;
                            settings.Update(spSite);
                        }
                }
            });
        }

        static int CountSiteUsers(SPWeb spWeb, AppSettings settings)
        {
            int usersCount = 0;
            var allUsers = new List<SPUser>();
            // Only items flagged IsActive are taken; users EnsureUser cannot resolve are skipped
            // by the empty catch and never counted.
            foreach (SPListItem item in spWeb.SiteUserInfoList.Items.Cast<SPListItem>().Where(item => item["IsActive"] != null && (bool)item["IsActive"]))
                try
                {
                    var user = spWeb.EnsureUser((string)item["Name"]);
                    if (user != null)
                        allUsers.Add(user);
                }
                catch { }
            var disabledLogins = new Dictionary<string, List<string>>();
            // The loop variable is an SPUser; logins without a backslash skip directory checks and
            // depend only on the user filter, called with null.
            foreach (var loginName in allUsers.Where(user => !user.IsDomainGroup && !user.IsApplicationPrincipal))
                if (loginName.LoginName.Contains("\\"))
                    using (var user = new User(loginName.LoginName, null, null))
                    {
                        if (user.IsSystem)
                            continue;
                        string domainOrComputer = user.Domain;
                        if (user.DomainDirectoryEntry != null)
                            domainOrComputer = user.Domain;
                        if (!disabledLogins.ContainsKey(domainOrComputer) && user.Type != UserType.Invalid)
                        {
                            if (user.Type == UserType.ActiveDirectory)
                                disabledLogins.Add(domainOrComputer, GetDisabledDomainUsers(domainOrComputer));
                            else if (user.Type == UserType.LocalMachine)
                                disabledLogins.Add(domainOrComputer, GetDisabledLocalUsers(domainOrComputer));
                            // Sorted with the same case-insensitive comparer the BinarySearch
                            // below uses, which that search requires.
                            disabledLogins[domainOrComputer].Sort(StringComparer.OrdinalIgnoreCase);
                        }
                        // Users whose domain type is Invalid never get a list, so they are never
                        // counted here.
                        if (disabledLogins.ContainsKey(domainOrComputer) && disabledLogins[domainOrComputer].BinarySearch(user.Name, StringComparer.OrdinalIgnoreCase) < 0 && settings.UserFilter.Filter(loginName, user))
                            usersCount++;
                    }
                else if (settings.UserFilter.Filter(loginName, null))
                    usersCount++;
            return usersCount;
        }

        /// <summary>
        /// Collects samaccountname for every person user in the domain subtree that matches the
        /// filter; on any failure it returns what was gathered, often nothing, so those users count
        /// as enabled.
        /// </summary>
        static List<string> GetDisabledDomainUsers(string domainName)
        {
            List<string> disabledUsers = new List<string>();
            try
            {
                using (var adRoot = new DirectoryEntry(string.Format("LDAP://{0}", domainName)))
                using (var searcher = new DirectorySearcher(adRoot))
                {
                    // The extensible match with this OID is the LDAP bitwise-AND rule, so entries
                    // match when bit 2 of userAccountControl is set.
                    searcher.Filter = "(&(objectCategory=person)(objectClass=user)(userAccountControl:1.2.840.113556.1.4.803:=2))";
                    searcher.SearchScope = SearchScope.Subtree;
                    // A page size turns on paged search, so results past the server's size limit
                    // are still returned.
                    searcher.PageSize = 1000;
                    searcher.CacheResults = false;
                    searcher.PropertiesToLoad.Add("samaccountname");
                    var results = searcher.FindAll();
                    foreach (SearchResult oResult in results)
                        disabledUsers.Add(oResult.Properties["samaccountname"][0].ToString());
                }
            }
            catch { }
            return disabledUsers;
        }

        /// <summary>
        /// Walks the machine's WinNT entries and keeps user entries whose UserFlags has bit 0x0002
        /// set; errors leave the list empty or partial.
        /// </summary>
        static List<string> GetDisabledLocalUsers(string computerName)
        {
            var disabledUsers = new List<string>();
            try
            {
                using (DirectoryEntry localMachine = new DirectoryEntry(string.Format("WinNT://{0},computer", computerName)))
                {
                    foreach (DirectoryEntry child in localMachine.Children)
                        if (string.Equals(child.SchemaClassName, "user", StringComparison.OrdinalIgnoreCase) && ((int)child.Properties["UserFlags"][0] & 0x0002) == 0x0002)
                            disabledUsers.Add(child.Name);
                }
            }
            catch { }
            return disabledUsers;
        }
    }
}
