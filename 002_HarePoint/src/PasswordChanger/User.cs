/*
 * Represents one account, either in Active Directory or on a local machine, and resolves it
 * lazily. The Type getter decides the account kind by probing DomainDirectoryEntry and then
 * ComputerDirectoryEntry, and UserDirectoryEntry uses that kind to locate the account object. Each
 * directory entry is created on first read, cached in a private field and released in Dispose.
 * Password details and policy values are read from these cached entries, while authentication and
 * password changes go through AccountManagement principal contexts. Most constructors only parse
 * and store the login; the one taking a directory path binds immediately to read the account's
 * SID.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using HarePoint.Diagnostics;

namespace HarePoint.PasswordChanger {
    public class User : IUser, IDisposable {
        /// <summary>
        /// Cached directory entries, null until first successful access; a null field makes the
        /// matching property try again on its next read.
        /// </summary>
        private DirectoryEntry _domainDirectoryEntry;
        private DirectoryEntry _computerDirectoryEntry;
        private DirectoryEntry _userDirectoryEntry;

        /// <summary>
        /// Null means the account kind has not been probed yet; the constructors reset it so the
        /// first read of Type does the probing.
        /// </summary>
        private UserType? _type;
        private bool _passwordPoliciesCached;
        private int _minPasswordLength;
        private int _passwordHistoryLength;
        private bool _usePasswordComplexity;

        /// <summary>
        /// When non-empty, these credentials are used instead of the user's own to bind to the
        /// domain and to look up the principal during a password change.
        /// </summary>
        private Credentials _admin;
        private bool _disposed = false;

        #region User interface

        public string Domain { get; private set; }
        public string Name { get; private set; }
        public string Login { get { return String.Format("{0}{1}{2}", Domain, String.IsNullOrEmpty(Domain) ? "" : "\\", Name); } }
        public string DN {
            get {
                try {
                    // Reading Type can itself trigger the domain and computer probes. Any failure,
                    // including a missing entry or property, is swallowed and yields null.
                    if (Type == UserType.ActiveDirectory) return UserDirectoryEntry.Properties["distinguishedName"].Value.ToString();
                    else return null;
                } catch {
                    return null;
                }
            }
        }
        public string Password { get; private set; }
        public Exception DomainAccessException { get; private set; }
        public DirectoryEntry DomainDirectoryEntry {
            // cached
            get {
                // A failed attempt leaves the field null, so every later read retries the bind and
                // refreshes DomainAccessException.
                if (_domainDirectoryEntry == null) {
                    try {
                        Forest forest = Forest.GetCurrentForest();

                        // keep the user's own domain unless a domain of the forest matches it
                        string userDomain = Domain;

                        // query for any other domains in the forest
                        TrustRelationshipInformationCollection trusts;
                        try {
                            trusts = forest.RootDomain.GetAllTrustRelationships();

                            // Expands a short domain name to a full DNS name by prefix match
                            // against the forest root and each trusted domain; later matches
                            // overwrite earlier ones. Example: Domain "CORP" with root
                            // "corp.example.local" becomes "corp.example.local". If trusts cannot
                            // be enumerated, the error is ignored and the name typed by the user
                            // is kept.
                            if (forest.RootDomain.Name.StartsWith(userDomain, StringComparison.InvariantCultureIgnoreCase)) Domain = forest.RootDomain.Name;
                            for (int i = 0; i < trusts.Count; i++) {
                                if (trusts[i].TargetName.StartsWith(userDomain, StringComparison.InvariantCultureIgnoreCase)) Domain = trusts[i].TargetName;
                            }
                        } catch (Exception) { }

                        DirectoryContext context = null;
                        // Credential order: admin account first, then the user's own login and
                        // password, then the identity of the running process.
                        if (!Credentials.IsNullOrEmpty(_admin)) {
                            context = new DirectoryContext(DirectoryContextType.Domain, Domain, _admin.Login, _admin.Password);
                        } else if (!String.IsNullOrEmpty(Password)) {
                            context = new DirectoryContext(DirectoryContextType.Domain, Domain, Login, Password);
                        } else {
                            context = new DirectoryContext(DirectoryContextType.Domain, Domain);
                        }
                        Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetDomain(context);
                        _domainDirectoryEntry = domain.GetDirectoryEntry();
                        // Reading NativeObject forces the actual bind, so an unreachable domain or
                        // bad credentials throw here and are captured, instead of failing later in
                        // a search.
                        object o = _domainDirectoryEntry.NativeObject;
                        DomainAccessException = null;
                    } catch (Exception ex) {
                        // The exception is kept for callers that need to explain why the domain
                        // was unusable.
                        _domainDirectoryEntry = null;
                        DomainAccessException = ex;
                    }
                }

                return _domainDirectoryEntry;
            }
        }
        public DirectoryEntry ComputerDirectoryEntry {
            // cached
            get {
                if (_computerDirectoryEntry == null) {
                    if (!String.IsNullOrEmpty(Password)) {
                        _computerDirectoryEntry = new DirectoryEntry(String.Format("WinNT://{0},computer", Domain), Login, Password);
                    } else {
                        _computerDirectoryEntry = new DirectoryEntry(String.Format("WinNT://{0},computer", Domain));
                    }

                    // check if it exists
                    try {
                        // Forcing the bind detects a missing or unreachable computer; the field is
                        // reset to null so a later read can try again.
                        if (_computerDirectoryEntry.NativeObject == null) _computerDirectoryEntry = null;
                    } catch {
                        _computerDirectoryEntry = null;
                    }
                }

                return _computerDirectoryEntry;
            }
        }
        public DirectoryEntry UserDirectoryEntry {
            // cached
            get {
                if (_userDirectoryEntry == null) {
                    // Reading Type may create DomainDirectoryEntry or ComputerDirectoryEntry
                    // first, and the searches below depend on them.
                    switch (Type) {
                        case UserType.ActiveDirectory:
                            try {
                                // Searches the whole domain tree for a person object whose
                                // sAMAccountName equals Name. The name is escaped so that
                                // characters such as '*' or '(' cannot change the filter. A failed
                                // search and a search with no match both leave the field null, so
                                // it is repeated on the next read.
                                using (DirectorySearcher search = new DirectorySearcher(DomainDirectoryEntry,
                                    String.Format("(&(objectCategory=person)(objectClass=user)(sAMAccountName={0}))", EscapeLdapFilterValue(Name)),
                                    null,
                                    SearchScope.Subtree)) {
                                    search.SizeLimit = 1;
                                    search.CacheResults = false;
                                    SearchResult r = search.FindOne();
                                    if (r == null) {
                                        _userDirectoryEntry = null;
                                    } else {
                                        _userDirectoryEntry = r.GetDirectoryEntry();
                                    }
                                }
                            } catch {
                                _userDirectoryEntry = null;
                            }
                            break;
                        case UserType.LocalMachine:
                            try {
                                // Local accounts are direct children of the computer entry with
                                // schema class "user"; a missing account throws and is turned into
                                // null.
                                _userDirectoryEntry = ComputerDirectoryEntry.Children.Find(Name, "user");
                            } catch {
                                _userDirectoryEntry = null;
                            }
                            break;
                        default:
                            _userDirectoryEntry = null;
                            break;
                    }
                }

                return _userDirectoryEntry;
            }
        }
        public UserType Type {
            // cached
            get {
                if (!_type.HasValue) {
                    // Without a domain or machine prefix the account cannot be located, so Invalid
                    // is cached.
                    if (String.IsNullOrEmpty(Domain)) {
                        _type = UserType.Invalid;
                        return UserType.Invalid;
                    }

                    // The machine-name test runs before DomainDirectoryEntry, so a login such as
                    // "PC01\admin" on machine PC01 never starts a domain bind and falls through to
                    // the local check. Active Directory is chosen only if possibleTypes allows it
                    // and the domain bind succeeds.
                    if ((possibleTypes & UserType.ActiveDirectory) == UserType.ActiveDirectory && !String.Equals(Domain, Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) && DomainDirectoryEntry != null) {
                        _type = UserType.ActiveDirectory;
                        return UserType.ActiveDirectory;
                    } else if ((possibleTypes & UserType.LocalMachine) == UserType.LocalMachine && ComputerDirectoryEntry != null) {
                        _type = UserType.LocalMachine;
                        return UserType.LocalMachine;
                    } else {
                        // Invalid is cached too, so later reads do not probe the directory again.
                        _type = UserType.Invalid;
                    }
                }

                return _type.Value;
            }
        }
        /// <summary>
        /// Treats accounts in the "NT AUTHORITY" domain and the exact login "SHAREPOINT\system" as
        /// built-in system accounts.
        /// </summary>
        public bool IsSystem { get { return String.Equals(Domain, "NT AUTHORITY", StringComparison.InvariantCultureIgnoreCase) || String.Equals(Login, "SHAREPOINT\\system", StringComparison.InvariantCultureIgnoreCase); } }
        /// <summary>
        /// These policy getters call CachePasswordPolicies whenever the cached flag is false;
        /// values stay 0 or false when the policy cannot be read.
        /// </summary>
        public int MinPasswordLength { get { if (!_passwordPoliciesCached) CachePasswordPolicies(); return _minPasswordLength; } }
        public int PasswordHistoryLength { get { if (!_passwordPoliciesCached) CachePasswordPolicies(); return _passwordHistoryLength; } }
        public bool UsePasswordComplexity { get { if (!_passwordPoliciesCached) CachePasswordPolicies(); return _usePasswordComplexity; } }

        #endregion

        /// <summary>
        /// Allows either account kind.
        /// </summary>
        public User(string login, string password, Credentials admin)
            : this(login, password, admin, UserType.Any) {
        }
        /// <summary>
        /// Restricts which account kinds the Type getter may pick.
        /// </summary>
        UserType possibleTypes = UserType.Any;
        public User(string login, string password, Credentials admin, UserType possibleTypes) {
            // parse login
            string domain, name;
            ParseLogin(login, out domain, out name);

            Domain = domain;
            Name = name;
            Password = password;

            // clear cache
            _type = null;

            _admin = admin;

            _domainDirectoryEntry = null;
            _computerDirectoryEntry = null;
            _userDirectoryEntry = null;
            this.possibleTypes = possibleTypes;
        }
        /// <summary>
        /// Domain and name arrive already separated, so no parsing is done.
        /// </summary>
        public User(string login, string domain, string password, Credentials admin, UserType possibleTypes) {
            Domain = domain;
            Name = login;
            Password = password;

            // clear cache
            _type = null;

            _admin = admin;

            _domainDirectoryEntry = null;
            _computerDirectoryEntry = null;
            _userDirectoryEntry = null;
            this.possibleTypes = possibleTypes;
        }
        public User(string Entry, string password, Credentials admin, bool Flag) {
            // read user
            Password = password;

            // set cache
            _type = UserType.ActiveDirectory;

            _admin = admin;

            _domainDirectoryEntry = null;

            if (Credentials.IsNullOrEmpty(admin)) {
                _userDirectoryEntry = new DirectoryEntry(String.Format("LDAP://{0}", Entry));
            } else {
                _userDirectoryEntry = new DirectoryEntry(String.Format("LDAP://{0}", Entry), admin.Login, admin.Password);
            }
            // objectsid holds the account SID in binary form, which SecurityIdentifier reads from
            // offset 0.
            byte[] b = (byte[])_userDirectoryEntry.Properties["objectsid"][0];
            SecurityIdentifier security = new SecurityIdentifier(b, 0);
            NTAccount acct = (NTAccount)security.Translate(typeof(NTAccount));
            possibleTypes = UserType.ActiveDirectory;
            string domain, name;
            ParseLogin(acct.Value, out domain, out name);

            Domain = domain;
            Name = name;
            Password = password;

            // clear cache
            _type = null;

            _admin = admin;

            _domainDirectoryEntry = null;
            _computerDirectoryEntry = null;
            // The temporary entry is disposed and cleared, and _type is set back to null, so Type
            // and UserDirectoryEntry resolve the account again by name on first use.
            _userDirectoryEntry.Dispose();
            _userDirectoryEntry = null;
        }

        /// <summary>
        /// Expects the group as "DOMAIN\name"; without both parts the result is false. The group is
        /// searched in the user's resolved domain, not in the domain part of the argument.
        /// </summary>
        public bool IsMemberOf(string group) {
            // only works for AD users
            if (Type != UserType.ActiveDirectory) return false;

            // parse group
            string domain, name;
            ParseLogin(group, out domain, out name);
            if (String.IsNullOrEmpty(domain) || String.IsNullOrEmpty(name)) return false;

            // fast-paths for special cases
            if (UserDirectoryEntry == null) return String.Equals(name, "Domain Users", StringComparison.InvariantCultureIgnoreCase);

            // Looks up the group by sAMAccountName and asks only for primaryGroupToken; no match
            // returns false.
            using (DirectorySearcher search = new DirectorySearcher(DomainDirectoryEntry,
                String.Format("(&(objectClass=group)(objectCategory=group)(sAMAccountName={0}))", EscapeLdapFilterValue(name)), new string[] { "primaryGroupToken" },
                SearchScope.Subtree)) {
                search.SizeLimit = 1;
                search.CacheResults = false;
                SearchResult result = search.FindOne();

                if (result == null) return false;

                try {
                    // A user's primary group is recorded on the user through primaryGroupID rather
                    // than in the group's member list, so it is compared against the group's token
                    // first. Missing or non-integer values are ignored and the ADSI IsMember call
                    // decides.
                    if ((int)result.Properties["primaryGroupToken"][0] == (int)UserDirectoryEntry.Properties["primaryGroupID"].Value) return true;
                } catch { }

                using (DirectoryEntry entry = result.GetDirectoryEntry()) {
                    return (bool)entry.Invoke("IsMember", new object[] { UserDirectoryEntry.Path });
                }
            }
        }
        /// <summary>
        /// Returns null for an unresolved account or one that cannot be found in the directory.
        /// </summary>
        public PasswordInfo GetPasswordInfo() {
            if (Type == UserType.Invalid) return null;
            if (UserDirectoryEntry == null) return null;

            if (Type == UserType.ActiveDirectory) return GetActiveDirectoryPasswordInfo(UserDirectoryEntry);
            else return GetLocalPasswordInfo(UserDirectoryEntry);
        }
        /// <summary>
        /// The current password is verified first, so a wrong old password raises PasswordException
        /// before any change is attempted. Errors from the directory change propagate and leave
        /// Password unchanged.
        /// </summary>
        public void ChangePassword(string newPassword) {
            // make sure the password is correct
            if (!IsAuthenticated()) throw new System.DirectoryServices.AccountManagement.PasswordException(Globals.GetLocalizedString("CurrentPasswordIncorrect"));

            // change the password
            if (Type == UserType.ActiveDirectory) {
                if (!Credentials.IsNullOrEmpty(_admin)) {
                    // The principal context is rooted at the domain's distinguished name and bound
                    // with the admin account when one is set, otherwise with the user's own
                    // credentials.
                    using (PrincipalContext context = new PrincipalContext(ContextType.Domain, Domain, (string)DomainDirectoryEntry.Properties["distinguishedName"].Value, _admin.Login, _admin.Password)) {
                        using (UserPrincipal user = UserPrincipal.FindByIdentity(context, Login)) {
                            user.ChangePassword(Password, newPassword);
                        }
                    }
                } else {
                    using (PrincipalContext context = new PrincipalContext(ContextType.Domain, Domain, (string)DomainDirectoryEntry.Properties["distinguishedName"].Value, Login, Password)) {
                        using (UserPrincipal user = UserPrincipal.FindByIdentity(context, Login)) {
                            user.ChangePassword(Password, newPassword);
                        }
                    }
                }
            } else {
                // For local accounts Domain is the machine name, and the context binds as the
                // running process.
                using (PrincipalContext context = new PrincipalContext(ContextType.Machine, Domain)) {
                    using (UserPrincipal user = UserPrincipal.FindByIdentity(context, Login)) {
                        user.ChangePassword(Password, newPassword);
                    }
                }
            }
            // Keeps the stored password current so later calls to IsAuthenticated and
            // ChangePassword use the new one.
            Password = newPassword;
        }
        /// <summary>
        /// Validates Name and Password against the domain or machine that Type resolved. Binding
        /// exceptions are logged and give false, as does an Invalid account.
        /// </summary>
        public bool IsAuthenticated() {
            if (Type == UserType.ActiveDirectory || Type == UserType.LocalMachine) {
                try {
                    using (PrincipalContext context = new PrincipalContext(Type == UserType.ActiveDirectory ? ContextType.Domain : ContextType.Machine, Domain)) {
                        return context.ValidateCredentials(Name, Password);
                    }
                } catch (Exception ex) {
                    var log_os = new global::HarePoint.Diagnostics.LogOS(Globals.ProductTitle, false);
                    log_os.WriteError(String.Format("Credentials validation exception. Login: {0}.", Login), ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Combines the account's control flags with the domain-wide minimum and maximum password
        /// ages read from the domain root object.
        /// </summary>
        private PasswordInfo GetActiveDirectoryPasswordInfo(DirectoryEntry user) {
            PasswordInfo passwordInfo = new PasswordInfo();

            // retrieve last password change time from AD
            DateTime lastPasswordChange = (DateTime)user.InvokeGet("PasswordLastChanged");
            // Password age is measured against local time, which matches the local DateTime
            // returned by PasswordLastChanged.
            TimeSpan passwordAge = DateTime.Now.Subtract(lastPasswordChange);

            #region Retrieve user account control flags

            int userAccountControl = int.Parse(user.Properties["userAccountControl"].Value.ToString());

            // check if user is disabled
            if ((userAccountControl & 0x2) != 0) passwordInfo.Enabled = false;

            // check if user cannot change password
            if ((userAccountControl & 0x40) != 0) passwordInfo.CanChange = DateTime.MaxValue;

            // check if user password has expired
            if ((userAccountControl & 0x800000) != 0) passwordInfo.Expiration = TimeSpan.Zero;

            #endregion
            // Without a domain entry the flag results above are discarded and null is returned.
            if (DomainDirectoryEntry == null)
                return null;
            using (DirectorySearcher search = new DirectorySearcher(DomainDirectoryEntry,
                "(objectClass=domainDNS)", new string[] { "maxPwdAge", "minPwdAge" },
                SearchScope.Base)) {
                search.SizeLimit = 1;
                search.CacheResults = false;
                SearchResult result = search.FindOne();

                #region Determine expiration

                // if the user's password doesn't expire, don't calculate the expiration time
                if ((userAccountControl & 0x10000) == 0) {
                    // maxPwdAge is stored as a negative count of 100-nanosecond ticks; for example
                    // 42 days is -36288000000000, which Math.Abs turns into a 42-day span.
                    Int64 maxPasswordAge = (Int64)result.Properties["maxPwdAge"][0];

                    // Windows Server 2003 with Service Pack 1 or older, maxPasswordAge is long.MinValue when the policy is disabled
                    // see http://support.microsoft.com/kb/906305
                    if (maxPasswordAge == long.MinValue) maxPasswordAge = long.MaxValue;

                    // Math.Abs would overflow on long.MinValue, which is why that value is mapped
                    // to long.MaxValue first; the span then comes out as roughly
                    // TimeSpan.MaxValue, so the password is treated as never expiring.
                    TimeSpan span = TimeSpan.FromTicks(Math.Abs(maxPasswordAge));
                    // Example: maximum 42 days and age 40 days give Expiration of 2 days; age 45
                    // days gives zero.
                    if (passwordAge >= span) passwordInfo.Expiration = TimeSpan.Zero;
                    else passwordInfo.Expiration = span.Subtract(passwordAge);
                }
                #endregion

                #region Determine password change time
                // minPwdAge uses the same negative tick encoding as maxPwdAge.
                Int64 minPasswordAge = (Int64)result.Properties["minPwdAge"][0];

                // Windows Server 2003 with Service Pack 1 or older, minPasswordAge is long.MinValue when the policy is disabled
                // see http://support.microsoft.com/kb/906305
                if (minPasswordAge == long.MinValue) minPasswordAge = long.MaxValue;

                TimeSpan minimum = TimeSpan.FromTicks(Math.Abs(minPasswordAge));
                // Set only while the password is younger than the minimum age. Example: changed 12
                // hours ago with a 1-day minimum gives CanChange 12 hours from now.
                if (minimum > passwordAge) passwordInfo.CanChange = lastPasswordChange.Add(minimum);
                #endregion
            }

            return passwordInfo;
        }
        /// <summary>
        /// WinNT provider values are integer seconds rather than ticks, and the age is read
        /// directly instead of being derived from a timestamp.
        /// </summary>
        private PasswordInfo GetLocalPasswordInfo(DirectoryEntry user) {
            PasswordInfo passwordInfo = new PasswordInfo();

            TimeSpan passwordAge = TimeSpan.FromSeconds((int)user.Properties["PasswordAge"].Value);

            int userFlags = (int)user.Properties["UserFlags"].Value;

            // check if user cannot change password
            if ((userFlags & 0x40) != 0) passwordInfo.CanChange = DateTime.MaxValue;

            // check if user password has expired
            if ((userFlags & 0x800000) != 0) passwordInfo.Expiration = TimeSpan.Zero;

            #region Determine expiration

            // if the user's password doesn't expire, don't calculate the expiration time
            if ((userFlags & 0x10000) == 0) {
                // Example: MaxPasswordAge 3628800 seconds (42 days) and PasswordAge 40 days give
                // Expiration of 2 days.
                TimeSpan span = TimeSpan.FromSeconds((int)user.Properties["MaxPasswordAge"].Value);

                if (passwordAge >= span) passwordInfo.Expiration = TimeSpan.Zero;
                else passwordInfo.Expiration = span.Subtract(passwordAge);
            }
            #endregion

            #region Determine password change time
            TimeSpan minimum = TimeSpan.FromSeconds((int)user.Properties["MinPasswordAge"].Value);

            // Example: a 1-day minimum and a 6-hour age give CanChange 18 hours from now.
            if (minimum > passwordAge) passwordInfo.CanChange = DateTime.Now.Add(minimum.Subtract(passwordAge));
            #endregion

            return passwordInfo;
        }

        /// <summary>
        /// For domain accounts the policies come from the domain root object; for local accounts
        /// from properties exposed on the account entry. Each attribute is read in its own try
        /// block, so one missing or oddly typed value does not block the rest. Invalid accounts
        /// read nothing.
        /// </summary>
        private void CachePasswordPolicies() {
            switch (Type) {
                case UserType.ActiveDirectory:
                    try {
                        using (DirectorySearcher search = new DirectorySearcher(DomainDirectoryEntry,
                                "(objectClass=domainDNS)", new string[] { "pwdHistoryLength", "minPwdLength", "pwdProperties" }, SearchScope.Base)) {
                            SearchResult result = search.FindOne();

                            // Leaves the switch with the fields at their current values.
                            if (result == null)
                                break;
                            try {
                                if (result.Properties["minPwdLength"].Count != 0) _minPasswordLength = (int)result.Properties["minPwdLength"][0];
                            } catch {
                            }

                            try {
                                if (result.Properties["pwdHistoryLength"].Count != 0) _passwordHistoryLength = (int)result.Properties["pwdHistoryLength"][0];
                            } catch {
                            }

                            try {
                                // Bit 0x1 of pwdProperties marks that password complexity is
                                // required.
                                if (result.Properties["pwdProperties"].Count != 0) _usePasswordComplexity = ((int)result.Properties["pwdProperties"][0] & 0x1) == 0x1;
                            } catch {
                            }
                        }
                    } catch { }
                    break;

                case UserType.LocalMachine:
                    try {
                        // If the local account is not found, UserDirectoryEntry is null and the
                        // resulting exception is swallowed, leaving the defaults.
                        if (UserDirectoryEntry.Properties["MinPasswordLength"].Count != 0) _minPasswordLength = (int)UserDirectoryEntry.Properties["MinPasswordLength"].Value;
                    } catch { }
                    try {
                        if (UserDirectoryEntry.Properties["PasswordHistoryLength"].Count != 0) _passwordHistoryLength = (int)UserDirectoryEntry.Properties["PasswordHistoryLength"].Value;
                    } catch { }
                    break;
            }
        }

        /// <summary>
        /// Backslash is replaced first so that the backslashes added by later replacements are not
        /// escaped again. Example: "a*b(1)" becomes "a\2ab\281\29".
        /// </summary>
        private static string EscapeLdapFilterValue(string value) {
            if (value == null) return null;
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }

        private static void ParseLogin(string login, out string domain, out string name) {
            login = login.Substring(login.LastIndexOf('|') + 1);
            if (login.Contains("\\")) {
                domain = login.Substring(0, login.IndexOf('\\'));
                name = login.Substring(login.IndexOf('\\') + 1);
            } else {
                domain = "";
                name = login;
            }
        }
        /// <summary>
        /// Releases the cached directory entries; suppressing finalization only matters to
        /// subclasses that add a finalizer.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag turns repeated calls into no-ops; with disposing false only the flag is set,
        /// since the entries are managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!this._disposed) {
                if (disposing) {
                    if (_domainDirectoryEntry != null) {
                        _domainDirectoryEntry.Dispose();
                        _domainDirectoryEntry = null;
                    }

                    if (_computerDirectoryEntry != null) {
                        _computerDirectoryEntry.Dispose();
                        _computerDirectoryEntry = null;
                    }

                    if (_userDirectoryEntry != null) {
                        _userDirectoryEntry.Dispose();
                        _userDirectoryEntry = null;
                    }
                }
                _disposed = true;
            }
        }

    }
}
