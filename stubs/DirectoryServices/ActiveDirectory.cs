// Stand-in for System.DirectoryServices.ActiveDirectory on the XML directory: the forest (its
// first domain is the root, the others are reached through trusts) and its domains.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain, Forest, DirectoryServer, ConfigurationSet, ApplicationPartition }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name) : this(contextType, name, null, null) { }

        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
            UserName = username;
            Password = password;
        }

        public string Name { get; private set; }
        public string UserName { get; private set; }
        internal string Password { get; private set; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class Forest : IDisposable
    {
        readonly XDocument doc;

        Forest(XDocument doc) { this.doc = doc; }

        /// <summary>The forest of the directory; a directory with no domain throws, as a machine outside a domain does.</summary>
        public static Forest GetCurrentForest()
        {
            XDocument doc = DirectoryStore.Load();
            if (doc.Root.Element("Domain") == null) throw new ActiveDirectoryObjectNotFoundException("Current security context is not associated with an Active Directory domain or forest.");
            return new Forest(doc);
        }

        public Domain RootDomain { get { return new Domain(doc.Root.Element("Domain"), null); } }

        /// <summary>The root domain's DNS name.</summary>
        public string Name { get { return RootDomain.Name; } }

        public void Dispose() { }
    }

    public class Domain : IDisposable
    {
        readonly XElement element;
        readonly DirectoryContext context;

        internal Domain(XElement element, DirectoryContext context)
        {
            this.element = element;
            this.context = context;
        }

        /// <summary>The DNS name.</summary>
        public string Name { get { return (string)element.Attribute("dns") ?? DirectoryStore.NameOf(element); } }

        public static Domain GetDomain(DirectoryContext context)
        {
            XElement domain = DirectoryStore.FindDomain(DirectoryStore.Load(), context.Name);
            if (domain == null) throw new ActiveDirectoryObjectNotFoundException(string.Format("The specified domain '{0}' does not exist or cannot be contacted.", context.Name));
            return new Domain(domain, context);
        }

        /// <summary>The other domains of the forest, each reached through a trust.</summary>
        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            // Every other domain of the file counts as trusted, with no direction or type, unlike
            // .NET, which lists only this domain's own trusts.
            return new TrustRelationshipInformationCollection(element.Document.Root.Elements("Domain").Where(d => d != element)
                .Select(d => new TrustRelationshipInformation((string)d.Attribute("dns") ?? DirectoryStore.NameOf(d))).ToList());
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + Name, context == null ? null : context.UserName, context == null ? null : context.Password);
        }

        public void Dispose() { }
    }

    public class TrustRelationshipInformation
    {
        internal TrustRelationshipInformation(string target) { TargetName = target; }

        public string TargetName { get; private set; }
    }

    public class TrustRelationshipInformationCollection : IEnumerable
    {
        readonly List<TrustRelationshipInformation> trusts;

        internal TrustRelationshipInformationCollection(List<TrustRelationshipInformation> trusts) { this.trusts = trusts; }

        public int Count { get { return trusts.Count; } }
        public TrustRelationshipInformation this[int index] { get { return trusts[index]; } }
        public IEnumerator GetEnumerator() { return trusts.GetEnumerator(); }
    }
}
