// Stand-in for the Windows directory (Active Directory domains and the WinNT provider's local
// machines): the directory lives in one XML file whose path comes from DIRECTORY_FILE.
// <Directory>
//   <Domain name="CONTOSO" dns="contoso.local" maxPwdAge=".." ...>   domain policy as attributes
//     <user sAMAccountName="alice" userAccountControl="512" .../>    attributes of the object;
//     <group sAMAccountName="Sales"><member>alice</member></group>   child elements add values
//   </Domain>
//   <Machine name="WS01"><user Name="bob" UserFlags="2"/></Machine>
// </Directory>
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    internal static class DirectoryStore
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "UserFlags", typeof(int) }, { "userAccountControl", typeof(int) },
            { "PasswordAge", typeof(int) }, { "MaxPasswordAge", typeof(int) }, { "MinPasswordAge", typeof(int) },
            { "MinPasswordLength", typeof(int) }, { "PasswordHistoryLength", typeof(int) },
            { "minPwdLength", typeof(int) }, { "pwdHistoryLength", typeof(int) }, { "pwdProperties", typeof(int) },
            { "pwdLastSet", typeof(long) }, { "maxPwdAge", typeof(long) }, { "minPwdAge", typeof(long) },
            { "primaryGroupID", typeof(int) }, { "primaryGroupToken", typeof(int) },
            { "thumbnailPhoto", typeof(byte[]) }, { "jpegPhoto", typeof(byte[]) },
        };

        public static string FilePath { get { return Environment.GetEnvironmentVariable("DIRECTORY_FILE"); } }

        public static XDocument Load()
        {
            if (string.IsNullOrEmpty(FilePath)) throw new COMException("The directory file is not set (DIRECTORY_FILE).");
            return XDocument.Load(FilePath);
        }

        public static void Save(XDocument doc) { doc.Save(FilePath); }

        public static bool IsDomain(XElement e) { return e.Name == "Domain"; }
        public static bool IsMachine(XElement e) { return e.Name == "Machine"; }

        public static XElement FindDomain(XDocument doc, string name)
        {
            return doc.Root.Elements("Domain").FirstOrDefault(d => Same((string)d.Attribute("name"), name) || Same((string)d.Attribute("dns"), name));
        }

        public static XElement FindMachine(XDocument doc, string name)
        {
            return doc.Root.Elements("Machine").FirstOrDefault(d => Same((string)d.Attribute("name"), name));
        }

        public static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>The object's name: a domain's or machine's name, else its account name.</summary>
        public static string NameOf(XElement e)
        {
            return (string)e.Attribute("name") ?? (string)e.Attribute("Name") ?? (string)e.Attribute("sAMAccountName") ?? (string)e.Attribute("cn");
        }

        public static string DistinguishedName(XElement e)
        {
            if (IsDomain(e)) return string.Join(",", ((string)e.Attribute("dns") ?? NameOf(e)).Split('.').Select(p => "DC=" + p));
            string dn = (string)e.Attribute("distinguishedName");
            if (dn != null) return dn;
            return IsDomain(e.Parent) ? string.Format("CN={0},CN=Users,{1}", Attribute(e, "cn") ?? NameOf(e), DistinguishedName(e.Parent)) : NameOf(e);
        }

        static string Attribute(XElement e, string name)
        {
            XAttribute a = e.Attributes().FirstOrDefault(x => Same(x.Name.LocalName, name));
            return a == null ? null : a.Value;
        }

        /// <summary>The values of one attribute, typed, with the ones a directory derives from the object.</summary>
        public static List<object> Values(XElement e, string name)
        {
            List<string> raw = new List<string>();
            string single = Attribute(e, name);
            if (single != null) raw.Add(single);
            raw.AddRange(e.Elements().Where(c => Same(c.Name.LocalName, name)).Select(c => c.Value));

            if (raw.Count == 0 && IsMachine(e.Parent ?? e) && Attribute(e.Parent, name) != null) raw.Add(Attribute(e.Parent, name));
            // A derived objectCategory is a bare class name here; Active Directory holds the
            // distinguished name of the schema class.
            if (raw.Count == 0)
            {
                if (Same(name, "objectClass")) raw.AddRange(ObjectClasses(e));
                else if (Same(name, "objectCategory") && e.Name != "Domain") raw.Add(e.Name == "user" ? "person" : e.Name.LocalName);
                else if (Same(name, "distinguishedName")) raw.Add(DistinguishedName(e));
                else if (Same(name, "name") || Same(name, "cn")) raw.Add(NameOf(e));
            }
            return raw.Select(v => Convert(name, v)).ToList();
        }

        /// <summary>
        /// A login (DOMAIN\name, name@domain or name) and its password against the directory: a
        /// domain's or a machine's user with that password attribute.
        /// </summary>
        public static bool CheckCredentials(XDocument doc, string login, string password)
        {
            // This compares a plain password attribute; Active Directory exposes no readable
            // password and checks one by binding.
            XElement user = FindAccount(doc, login);
            return user != null && (string)user.Attribute("password") == password;
        }

        /// <summary>The user of a login: DOMAIN\name (a domain or machine), name@dns, or a name in any domain.</summary>
        public static XElement FindAccount(XDocument doc, string login)
        {
            string container = null, name = login;
            if (login.Contains("\\")) { container = login.Substring(0, login.IndexOf('\\')); name = login.Substring(login.IndexOf('\\') + 1); }
            else if (login.Contains("@")) { container = login.Substring(login.IndexOf('@') + 1); name = login.Substring(0, login.IndexOf('@')); }
            IEnumerable<XElement> containers = container == null ? doc.Root.Elements("Domain")
                : new[] { FindDomain(doc, container) ?? FindMachine(doc, container) }.Where(c => c != null);
            return containers.SelectMany(c => c.Elements("user")).FirstOrDefault(u => Same(NameOf(u), name));
        }

        public static IEnumerable<string> ObjectClasses(XElement e)
        {
            switch (e.Name.LocalName)
            {
                case "user": return new[] { "top", "person", "organizationalPerson", "user" };
                case "Domain": return new[] { "top", "domain", "domainDNS" };
                case "Machine": return new[] { "computer" };
                default: return new[] { "top", e.Name.LocalName };
            }
        }

        /// <summary>The names of the attributes an object holds.</summary>
        public static IEnumerable<string> Names(XElement e)
        {
            return e.Attributes().Select(a => a.Name.LocalName).Concat(e.Elements().Select(c => c.Name.LocalName))
                .Concat(new[] { "objectClass", "distinguishedName", "name" }).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        static object Convert(string name, string value)
        {
            Type t;
            if (!types.TryGetValue(name, out t)) return value;
            if (t == typeof(int)) return int.Parse(value, CultureInfo.InvariantCulture);
            if (t == typeof(long)) return long.Parse(value, CultureInfo.InvariantCulture);
            return System.Convert.FromBase64String(value);
        }

        /// <summary>
        /// Resolves an ADsPath: LDAP://DOMAIN, LDAP://DOMAIN/dn, LDAP://dn, WinNT://MACHINE[,computer],
        /// WinNT://DOMAIN-or-MACHINE/name[,class].
        /// </summary>
        public static XElement Resolve(XDocument doc, string path)
        {
            if (path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
            {
                // The class after a comma is dropped, so a user and a group of one name give
                // whichever comes first; the WinNT provider binds to the object of the named
                // class.
                string[] parts = path.Substring(8).Split(',')[0].Split('/');
                XElement container = FindMachine(doc, parts[0]) ?? FindDomain(doc, parts[0]);
                if (container == null || parts.Length == 1) return container;
                return container.Elements().FirstOrDefault(c => Same(NameOf(c), parts[1]));
            }
            if (path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                string rest = path.Substring(7);
                int slash = rest.IndexOf('/');
                string server = slash >= 0 ? rest.Substring(0, slash) : (rest.Contains("=") ? null : rest);
                string dn = slash >= 0 ? rest.Substring(slash + 1) : (rest.Contains("=") ? rest : null);
                if (dn == null) return FindDomain(doc, server);
                return doc.Root.Elements("Domain").SelectMany(d => new[] { d }.Concat(d.Descendants()))
                    .FirstOrDefault(o => Same(DistinguishedName(o), dn));
            }
            throw new COMException("Unknown ADsPath: " + path);
        }
    }
}
