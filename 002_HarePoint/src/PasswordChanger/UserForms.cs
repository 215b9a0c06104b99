using System;
using System.Reflection;
using System.Web.Security;
using Microsoft.SharePoint;
using HarePoint.Diagnostics;

namespace HarePoint.PasswordChanger
{
    /// <summary>
    /// Represents a user that is authenticated through a membership provider (forms-based authentication).
    /// </summary>
    internal class UserForms : IUser
    {
        /// <summary>
        /// Set as a side effect of GetMembershipProvider. ChangePassword relies on
        /// GetMembershipUser having run first to fill it.
        /// </summary>
        private MembershipProvider provider;
        private bool _passwordPoliciesCached;
        private int _minPasswordLength;
        private int _minNonAlphanumericCharacters;

        /// <summary>
        /// Gets the membership provider name.
        /// </summary>
        public string ProviderName { get; private set; }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the login.
        /// </summary>
        public string Login { get; private set; }

        /// <summary>
        /// Gets the user's password.
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// Gets the minimum password length for the membership provider.
        /// </summary>
        public int MinPasswordLength
        {
            get
            {
                if (!_passwordPoliciesCached)
                {
                    CachePasswordPolicies();
                }
                return _minPasswordLength;
            }
        }

        /// <summary>
        /// Gets the minimum non-alphanumeric characters for the membership provider.
        /// </summary>
        public int MinNonAlphanumericCharacters
        {
            get
            {
                if (!_passwordPoliciesCached)
                {
                    CachePasswordPolicies();
                }
                return _minNonAlphanumericCharacters;
            }
        }

        /// <summary>
        /// Instantiates a new <see cref="UserForms"/>   class.
        /// </summary>
        /// <param name="login">The user's login.</param>
        public UserForms(string login)
        {
            Login = login;

            //Parse login to get the provider name and a name without prefixes such as 'i:0#.w|'.
            string providerName, name;
            // For "i:0#.f|provider|name", ProviderName is "provider" and Name is "name".
            ParseLogin(login, out providerName, out name);
            ProviderName = providerName;
            Name = name;
        }

        /// <summary>
        /// Instantiates a new <see cref="UserForms"/>   class.
        /// </summary>
        /// <param name="login">The user's login.</param>
        /// <param name="password">The user's password.</param>
        public UserForms(string login, string password)
            : this(login)
        {
            Password = password;
        }

        /// <summary>
        /// Parses the specified login to get the provider name and the user name without prefixes such as 'i:0#.w|'.
        /// </summary>
        /// <param name="login">The login to parse.</param>
        /// <param name="providerName">Returns the provider name.</param>
        /// <param name="name">Returns the user name.</param>
        private static void ParseLogin(string login, out string providerName, out string name)
        {
            // Empty segments are dropped, so "a||b" splits into two parts, not three.
            string[] login_info = login.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (login_info.Length == 3)
            {
                providerName = login_info[1];
                name = login_info[2];
                return;
            }
            // Any login that does not split into exactly three parts leaves both values empty.
            providerName = name = "";
        }

        /// <summary>
        /// Gets the membership provider.
        /// </summary>
        /// <returns></returns>
        private MembershipProvider GetMembershipProvider()
        {
            if (!string.IsNullOrEmpty(ProviderName) && !string.IsNullOrEmpty(Name))
            {
                provider = Membership.Providers[ProviderName];
                return provider;
            }

            //If no provider was specified in the login, iterate through all providers.
            //Return the first provider that can be queried for the user.
            foreach (MembershipProvider provider in Membership.Providers)
            {
                try
                {
                    MembershipUser user = provider.GetUser(Name, false);
                    if (user != null)
                    {
                        this.provider = provider;
                    }
                    return provider;
                }
                catch
                {
                    continue;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the membership user.
        /// </summary>
        /// <returns></returns>
        private MembershipUser GetMembershipUser()
        {
            // This call also assigns the provider field that ChangePassword reads afterwards.
            MembershipProvider provider = GetMembershipProvider();
            if (provider != null)
            {
                // Passing false asks the provider not to mark the user as online or update
                // last-activity data.
                MembershipUser user = provider.GetUser(Name, false);
                return user;
            }
            return null;
        }

        /// <summary>
        /// Caches password policies from the membership provider in private fields.
        /// </summary>
        private void CachePasswordPolicies()
        {
            MembershipProvider provider = GetMembershipProvider();
            if (provider != null)
            {
                // If no provider is found, both values stay 0, and the web part then prints no
                // policy lines for them.
                _minPasswordLength = provider.MinRequiredPasswordLength;
                _minNonAlphanumericCharacters = provider.MinRequiredNonAlphanumericCharacters;
            }
        }

        /// <summary>
        /// Changes the user's password to the specified new password.
        /// </summary>
        /// <param name="newPassword">The new password.</param>
        public void ChangePassword(string newPassword)
        {
            MembershipUser user = GetMembershipUser();
            if (user == null)
            {
                throw new Exception(Globals.GetLocalizedString("ErrorLogin"));
            }

            LogOS logger = new LogOS("HarePoint Password Change", false);
            logger.Write("FBA: Trying to change password", System.Diagnostics.EventLogEntryType.Information);
            // Returns null when the User Profiles assembly is absent, and then the LDAP branch is
            // skipped entirely.
            Assembly userprofilesAssembly = Assembly.LoadWithPartialName("Microsoft.Office.Server.UserProfiles");

            //If Assembly was found and the Provider is using LDAP Membership Provider User Forms Authentication
            if (userprofilesAssembly != (Assembly)null)
            {
                logger.Write("FBA: Using UP assemnly.", System.Diagnostics.EventLogEntryType.Information);
                Type ldapMemberShipProvider = userprofilesAssembly.GetType("Microsoft.Office.Server.Security.LdapMembershipProvider");
                // This is an exact type match, so a subclass of the LDAP provider takes the later
                // branches.
                if (provider.GetType() == ldapMemberShipProvider)
                {
                    logger.Write("FBA: Using LDAPMP.", System.Diagnostics.EventLogEntryType.Information);
                    string fullLogin = (string)user.ProviderUserKey;
                    User u = new User(fullLogin, Password, null, true);
                    logger.Write("Cahnging Password.", System.Diagnostics.EventLogEntryType.Information);
                    u.ChangePassword(newPassword);
                    // Password is updated after every successful change; callers read it
                    // afterwards (the web part puts it into the workflow data).
                    Password = newPassword;
                    return;
                }
            }
            if (user is ActiveDirectoryMembershipUser)
            {
                logger.Write("FBA: Using ADMP.", System.Diagnostics.EventLogEntryType.Information);
                ActiveDirectoryMembershipProvider adProvider = (ActiveDirectoryMembershipProvider)provider;
                // Reads a non-public field of the provider by name, so it depends on that field
                // existing under this exact name.
                string connectionString = (string)GetInstanceField(adProvider.GetType(), adProvider, "adConnectionString");
                string[] parts = connectionString.Split(new string[] { "DC" }, StringSplitOptions.RemoveEmptyEntries);
                string domain = "";
                logger.Write("Getting Domain Name.", System.Diagnostics.EventLogEntryType.Information);

                //Breaking down Connection String to retrieve the Domain Name
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i][0] == '=')
                    {
                        if (i == parts.Length - 1)
                        {
                            domain += parts[i].Substring(1);
                        }
                        else
                        {
                            domain += parts[i].Substring(1, parts[i].Length - 2) + ".";
                        }
                    }
                }
                logger.Write("Cahnging Password.", System.Diagnostics.EventLogEntryType.Information);
                User userAD = new User(Name, domain, Password, null, UserType.ActiveDirectory);
                userAD.ChangePassword(newPassword);
                Password = newPassword;
                return;
            }
            // A false return is turned into the "current password incorrect" error.
            bool ok = user.ChangePassword(Password, newPassword);

            if (!ok)
                throw new Exception(Globals.GetLocalizedString("CurrentPasswordIncorrect"));

            Password = newPassword;
        }

        internal static object GetInstanceField(Type type, object instance, string fieldName)
        {
            BindingFlags bindFlags = BindingFlags.Instance | BindingFlags.Static
                | BindingFlags.Public | BindingFlags.NonPublic;
            // NonPublic and Static are included so that private instance fields and static fields
            // can both be found. If no field has that name, GetField returns null and the next
            // line throws.
            FieldInfo field = type.GetField(fieldName, bindFlags);
            return field.GetValue(instance);
        }
    }
}
