using System;
using System.Collections.Generic;
using System.Linq;


namespace BelreTia.Algorithms
{
    #region algorithms
    static internal class Algo 
    {
        /// <summary>
        /// Counts distinct strings across all lists, ignoring case, by merging the lists in order
        /// through a heap. Each list must be non-empty, because its first element is read as soon
        /// as it is popped. For example, {"a","b"} and {"B","c"} give a, b, B, c; the b and B
        /// match, so the result is 3.
        /// </summary>
        public static int NumberOfUniqueStrings(List<List<string>> users)
        {
            int count = 0;

            // Capacity equals the number of lists, because each list is in the heap at most once
            // at any time.
            PriorityQueue<ComparableList<string>> heap = new PriorityQueue<ComparableList<string>>(users.Count);
            // The ComparableList constructor sorts each list in place, so every list is read in
            // order.
            foreach (List<string> list in users) heap.Push(new ComparableList<string>(list));

            string lastString = "";

            while (!heap.Empty)
            {
                ComparableList<string> list = heap.Pop();

                // Only the previous string is compared, so duplicates are found only if equal
                // strings come out one after another.
                if (!string.Equals(list[list.Position], lastString, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                    lastString = list[list.Position];
                }

                // After its current element is used, a list goes back into the heap only if it
                // still has elements left, so the loop ends once every list is used up.
                list.Position++;
                if (list.Position < list.Count) heap.Push(list);
            }

            return count;
        }
    }
    #endregion algorithms
}


#region stuff
namespace BelreTia.LicenseCalc
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;


    /// <summary>
    /// A login split into a domain part and a name part. Domain is stored in upper case and Name in
    /// lower case, so logins that differ only in case build the same Login.
    /// </summary>
    public class User
    {
        public User(string login)
        {
            string domain, name;
            ParseLogin(login, out domain, out name);
            Domain = domain.ToUpper();
            Name = name.ToLower();

            type = null;
        }

        public string Domain { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Adds the backslash only when there is a domain, so a login with no domain is just the
        /// name.
        /// </summary>
        public string Login { get { return string.Format("{0}{1}{2}", Domain, string.IsNullOrEmpty(Domain) ? "" : "\\", Name); } }

        UserType? type;

        /// <summary>
        /// The result is cached on first use, so each User queries the directory at most once. An
        /// LDAP domain is checked first, then a machine of that name. Errors from either check
        /// count as "not found".
        /// </summary>
        public UserType Type
        {
            get
            {
                if (!type.HasValue)
                {
                    if (string.IsNullOrEmpty(Domain))
                    {
                        type = UserType.Invalid;
                        return UserType.Invalid;
                    }

                    try
                    {
                        if (System.DirectoryServices.DirectoryEntry.Exists(string.Format("LDAP://{0}", Domain)))
                        {
                            type = UserType.ActiveDirectory;
                            return UserType.ActiveDirectory;
                        }
                    }
                    catch { }

                    try
                    {
                        if (System.DirectoryServices.DirectoryEntry.Exists(string.Format("WinNT://{0},computer", Domain)))
                        {
                            type = UserType.LocalMachine;
                            return UserType.LocalMachine;
                        }
                    }
                    catch { }

                    type = UserType.Invalid;
                }

                return type.Value;
            }
        }

        public bool IsSystem
        {
            get
            {
                // NT AUTHORITY accounts and SHAREPOINT\system are left out of every count.
                return string.Equals(Domain, "NT AUTHORITY", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Login, "SHAREPOINT\\system", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Anything up to the first '|' is removed. When there is no '|', IndexOf returns -1 and
        /// the substring starts at 0. For example, "i:0#.w|dom\bob" gives domain "dom" and name
        /// "bob". Only the first backslash splits the login.
        /// </summary>
        static void ParseLogin(string login, out string domain, out string name)
        {
            login = login.Substring(login.IndexOf('|') + 1);

            if (login.Contains("\\"))
            {
                domain = login.Substring(0, login.IndexOf('\\'));
                name = login.Substring(login.IndexOf('\\') + 1);
            }
            else
            {
                domain = "";
                name = login;
            }
        }
    }

    internal class Program
    {
        const string auto = "-auto";
        const string file = "-file";
        const string list = "-urls";

        static void Main(string[] args)
        {
            Console.WriteLine("HarePoint License Calculator v{0}.\n", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            if (args.Length == 0)
            {
                Console.WriteLine("This tool is designed to calculate number of unique users across multiple site collections.\n");
                Console.WriteLine("Syntax:");
                Console.WriteLine("  TalriDex.exe {0}", auto);
                Console.WriteLine("  TalriDex.exe {0} <file_with_site_coll_urls>", file);
                Console.WriteLine("  TalriDex.exe {0} <site_coll_url_1> <site_coll_url_2> ...", list);
                Console.WriteLine("\nNote: The file must contain url addresses, every single one in the new line.\n");
            }
            else if (args.Length == 1 && args[0] == auto)
            {
                CountServers();
                Console.WriteLine("Enumerate site collections where the product is installed...");
                string[] sites = Counter.GetSiteCollectionsWithFeature();
                Console.WriteLine("Site collection(s) where the product is installed contain total {0} unique users.", Counter.CountUsers(sites));
            }
            else if (args.Length <= 2 && args[0] == file)
            {
                if (args.Length == 1) Console.WriteLine("Error: file name is not specified");
                else if (!System.IO.File.Exists(args[1])) Console.WriteLine("Error: file {0} does not exist", args[1]);
                else
                {
                    CountServers();
                    string[] sites;
                    using (System.IO.StreamReader f = new System.IO.StreamReader(args[1]))
                    {
                        // Lines are split on Environment.NewLine, and empty lines are dropped.
                        sites = f.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        Console.WriteLine("Specified site collection(s) contain total {0} unique users.", Counter.CountUsers(sites));
                    }
                }
            }
            else if (args.Length > 1 && args[0] == list)
            {
                CountServers();
                string[] sites = new string[args.Length - 1];
                Array.Copy(args, 1, sites, 0, args.Length - 1);
                Console.WriteLine("Specified site collection(s) contain total {0} unique users.", Counter.CountUsers(sites));
            }
            else
            {
                Console.WriteLine("Error: invalid argument specified.");
            }
        }

        private static void CountServers()
        {
            Console.WriteLine("Enumerate servers...");
            int? servers = Counter.CountServers();
            if (servers != -1 || !servers.HasValue) Console.WriteLine("You have {0} server{1}.", servers, servers == 1 ? "" : "s");
            Console.WriteLine();
        }
    }

    /// <summary>
    /// Gathers per-site user lists and the farm server count.
    /// </summary>
    internal static class Counter
    {
        /// <summary>
        /// Site collections that cannot be opened, or that have no users, are left out of the
        /// merge. The disabled-account lists are shared across all sites, so each domain is queried
        /// only once per run.
        /// </summary>
        public static int CountUsers(string[] sites)
        {
            List<List<String>> users = new List<List<string>>();
            Dictionary<string, List<string>> disabled = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < sites.Length; ++i)
            {
                Console.Write("Count users in {0} ... ", sites[i]);
                List<string> list = null;
                try { list = GetUsers(sites[i], disabled); }
                catch (System.IO.FileNotFoundException) { Console.WriteLine("site collection does not exist or you have no permissions."); }

                if (list != null && list.Count > 0)
                {
                    users.Add(list);
                    Console.WriteLine("site collection contains {0} user{1}.", list.Count, list.Count == 1 ? "" : "s");
                }
            }

            Console.WriteLine();
            Console.WriteLine("Union results...");
            return Algorithms.Algo.NumberOfUniqueStrings(users);
        }

        #region When unable to get local farm, returns -1; otherwise, returns number of servers.
        /// <summary>
        /// Counts servers that run at least one SPWebService instance. Any failure reaching the
        /// farm gives -1.
        /// </summary>
        public static int CountServers()
        {
            try
            {
                int count = 0;
                foreach (SPServer f in SPFarm.Local.Servers)
                {
                    foreach (SPServiceInstance i in f.ServiceInstances)
                    {
                        if (i.Service is SPWebService)
                        {
                            count++;
                            // Stops at the first web service instance, so a server with several
                            // instances is counted once.
                            break;
                        }
                    }
                }

                return count;
            }
            catch { Console.WriteLine("You have not access to the local farm."); }
            return -1;
        }
        #endregion When unable to get local farm, returns -1; otherwise, returns number of servers.

        readonly static Guid featureGuid = new Guid("90c1bc23-15c0-4a65-9d1c-17c4a758fab4");

        #region GetSiteCollectionsWithFeature()
        /// <summary>
        /// Returns the URLs of site collections where the feature with featureGuid is active.
        /// Access errors are reported for each site, web application or service and then skipped,
        /// so the rest is still scanned.
        /// </summary>
        public static string[] GetSiteCollectionsWithFeature()
        {
            List<string> list = new List<string>();
            try
            {
                SPFarm farm = SPFarm.Local;
                foreach (SPService service in farm.Services)
                {
                    if (service is SPWebService)
                    {
                        try
                        {
                            SPWebService webservice = service as SPWebService;
                            foreach (SPWebApplication webapp in webservice.WebApplications)
                            {
                                try
                                {
                                    foreach (SPSite site in webapp.Sites)
                                    {
                                        try
                                        {
                                            bool found = false;
                                            foreach (SPFeature feature in site.Features)
                                            {
                                                if (feature.DefinitionId == featureGuid)
                                                {
                                                    found = true;
                                                    break;
                                                }
                                            }
                                            if (found) list.Add(site.Url);
                                        }
                                        catch { Console.WriteLine("You have not access to the {0} site collection.", site.Url); }
                                        finally { site.Dispose(); }
                                    }
                                }
                                catch { Console.WriteLine("You have not access to the {0} web application.", webapp.Name); }
                            }
                        }
                        catch { Console.WriteLine("You have not access to the {0} service.", service.Name); }
                    }
                }
            }
            catch
            {
                Console.WriteLine("You have not access to the local farm.");
                return new string[] { };
            }
            return list.ToArray();
        }
        #endregion GetSiteCollectionsWithFeature()


        #region GetUsers(string site)
        /// <summary>
        /// The FileNotFoundException raised by the SPSite constructor for a missing site is caught
        /// in CountUsers.
        /// </summary>
        private static List<string> GetUsers(string site, Dictionary<string, List<string>> disabled)
        {
            using (SPSite s = new SPSite(site))
            using (SPWeb w = s.OpenWeb())
                return FilterActiveUsers(w.SiteUsers, disabled);
        }
        #endregion GetUsers(string site)

        #region List<string> FilterActiveUsers(SPUserCollection siteUsers)
        /// <summary>
        /// Logins without a backslash are kept as they are. Other logins are kept only if they are
        /// not system accounts and their domain has an entry in the disabled dictionary that does
        /// not contain the name.
        /// </summary>
        static List<string> FilterActiveUsers(SPUserCollection siteUsers, Dictionary<string, List<string>> disabled)
        {
            List<string> list = new List<string>();
            foreach (SPUser u in siteUsers)
            {
                if (u.LoginName.Contains("\\"))
                {
                    User user = new User(u.LoginName);

                    if (!user.IsSystem)
                    {
                        // An Invalid domain never gets an entry, so its users are never added.
                        if (!disabled.ContainsKey(user.Domain) && user.Type != UserType.Invalid)
                        {
                            if (user.Type == UserType.ActiveDirectory)
                            {
                                disabled.Add(user.Domain, GetDisabledDomainUsers(user.Domain));
                            }
                            else if (user.Type == UserType.LocalMachine)
                            {
                                disabled.Add(user.Domain, GetDisabledLocalUsers(user.Domain));
                            }

                            // Sorted once with the same comparer that BinarySearch uses below.
                            // BinarySearch needs this order to give correct results.
                            disabled[user.Domain].Sort(StringComparer.OrdinalIgnoreCase);
                        }

                        if (disabled.ContainsKey(user.Domain)
                            && disabled[user.Domain].BinarySearch(user.Name, StringComparer.OrdinalIgnoreCase) < 0) list.Add(user.Login);

                    }
                }
                else
                {
                    list.Add(u.LoginName);
                }
            }

            return list;
        }
        #endregion

        #region List<string> GetDisabledDomainUsers(string domainName)
        static List<string> GetDisabledDomainUsers(string domainName)
        {
            List<string> list = new List<string>();
            try
            {
                using (System.DirectoryServices.DirectoryEntry d = new System.DirectoryServices.DirectoryEntry(string.Format("LDAP://{0}", domainName)))
                {
                    using (System.DirectoryServices.DirectorySearcher s = new System.DirectoryServices.DirectorySearcher(d))
                    {
                        // The matching rule OID performs a bitwise AND. The value 2 is the
                        // ACCOUNTDISABLE bit of userAccountControl, so only disabled user objects
                        // match.
                        s.Filter = "(&(objectCategory=person)(objectClass=user)(userAccountControl:1.2.840.113556.1.4.803:=2))";
                        s.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                        s.CacheResults = false;
                        s.PropertiesToLoad.Add("samaccountname");
                        System.DirectoryServices.SearchResultCollection coll = s.FindAll();
                        foreach (System.DirectoryServices.SearchResult r in coll)
                        {
                            // On any error, the accounts gathered so far are returned.
                            list.Add(r.Properties["samaccountname"][0].ToString());
                        }
                    }
                }
            }
            catch { }

            return list;
        }
        #endregion


        #region List<string> GetDisabledLocalUsers(string computerName)
        static List<string> GetDisabledLocalUsers(string computerName)
        {
            List<string> list = new List<string>();
            try
            {
                using (System.DirectoryServices.DirectoryEntry d = new System.DirectoryServices.DirectoryEntry(string.Format("WinNT://{0},computer", computerName)))
                    foreach (System.DirectoryServices.DirectoryEntry de in d.Children)
                        if (string.Equals(de.SchemaClassName, "user", StringComparison.OrdinalIgnoreCase)
                            && ((int)de.Properties["UserFlags"][0] & 2) == 2) list.Add(de.Name);
            }
            catch { }

            return list;
        }
        #endregion
    }

    public enum UserType
    {
        ActiveDirectory,
        LocalMachine,
        Invalid
    }
}
#endregion stuff
