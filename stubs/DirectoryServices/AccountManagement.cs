// Stand-in for System.DirectoryServices.AccountManagement on the XML directory: credential checks
// and password changes that check the old password and the domain's or machine's policy.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine, Domain, ApplicationDirectory }

    public class PasswordException : Exception
    {
        public PasswordException(string message) : base(message) { }
    }

    public class PrincipalServerDownException : Exception
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly XDocument Document;
        internal readonly XElement Container;

        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null, null) { }

        /// <summary>
        /// The context type is not kept, so GetDomain accepts any type here, whereas .NET throws
        /// ArgumentException unless it is Domain or DirectoryServer.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password)
        {
            ContextType = contextType;
            Document = DirectoryStore.Load();
            Container = contextType == ContextType.Machine ? DirectoryStore.FindMachine(Document, name) : DirectoryStore.FindDomain(Document, name);
            if (Container == null) throw new PrincipalServerDownException(string.Format("The server could not be contacted: {0}", name));
            if (userName != null && !DirectoryStore.CheckCredentials(Document, userName, password)) throw new UnauthorizedAccessException("The user name or password is incorrect.");
        }

        public ContextType ContextType { get; private set; }

        internal XElement Find(string identity)
        {
            // Only the bare name is compared, and the domain part of DOMAIN\name or name@domain is
            // dropped, whereas .NET's FindByIdentity also resolves a distinguished name, SID or
            // GUID.
            string name = identity.Contains("\\") ? identity.Substring(identity.IndexOf('\\') + 1) : identity.Split('@')[0];
            return Container.Elements("user").FirstOrDefault(u => DirectoryStore.Same(DirectoryStore.NameOf(u), name));
        }

        public bool ValidateCredentials(string userName, string password)
        {
            XElement user = Find(userName);
            return user != null && (string)user.Attribute("password") == password;
        }

        public void Dispose() { }
    }

    public class UserPrincipal : IDisposable
    {
        readonly PrincipalContext context;
        readonly XElement user;

        UserPrincipal(PrincipalContext context, XElement user)
        {
            this.context = context;
            this.user = user;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            XElement user = context.Find(identityValue);
            return user == null ? null : new UserPrincipal(context, user);
        }

        int Policy(string domainName, string machineName)
        {
            bool machine = context.ContextType == ContextType.Machine;
            List<object> v = DirectoryStore.Values(machine ? user : context.Container, machine ? machineName : domainName);
            return v.Count == 0 ? 0 : Convert.ToInt32(v[0] is long ? Math.Abs((long)v[0]) / TimeSpan.TicksPerSecond : v[0]);
        }

        /// <summary>
        /// Checks the old password and the policy (minimum age, length, complexity, history), then
        /// writes the new password and its time.
        /// </summary>
        public void ChangePassword(string oldPassword, string newPassword)
        {
            if ((string)user.Attribute("password") != oldPassword) throw new PasswordException("The specified network password is not correct.");
            bool machine = context.ContextType == ContextType.Machine;
            TimeSpan age = machine ? TimeSpan.FromSeconds(Policy(null, "PasswordAge"))
                : DateTime.Now - DateTime.FromFileTime(DirectoryStore.Values(user, "pwdLastSet").Cast<long>().FirstOrDefault());
            List<string> history = user.Elements("passwordHistory").Select(h => h.Value).ToList();
            int historyLength = Policy("pwdHistoryLength", "PasswordHistoryLength");
            bool complex = !machine && (Policy("pwdProperties", null) & 1) == 1;
            int classes = new Func<char, bool>[] { char.IsUpper, char.IsLower, char.IsDigit, c => !char.IsLetterOrDigit(c) }.Count(f => newPassword.Any(f));
            if (age < TimeSpan.FromSeconds(Policy("minPwdAge", "MinPasswordAge"))
                || newPassword.Length < Policy("minPwdLength", "MinPasswordLength")
                || (complex && (classes < 3 || newPassword.IndexOf(DirectoryStore.NameOf(user), StringComparison.OrdinalIgnoreCase) >= 0))
                || (historyLength > 0 && history.Concat(new[] { oldPassword }).Reverse().Take(historyLength).Contains(newPassword)))
                throw new PasswordException("The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.");

            user.Add(new XElement("passwordHistory", oldPassword));
            user.SetAttributeValue("password", newPassword);
            if (machine) user.SetAttributeValue("PasswordAge", 0);
            else user.SetAttributeValue("pwdLastSet", DateTime.Now.ToFileTime().ToString(CultureInfo.InvariantCulture));
            DirectoryStore.Save(context.Document);
        }

        public void Dispose() { }
    }
}
