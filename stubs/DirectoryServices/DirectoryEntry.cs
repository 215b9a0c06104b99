// Stand-in for System.DirectoryServices.DirectoryEntry on the XML directory (DirectoryStore).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes { None = 0, Secure = 1 }

    public class DirectoryEntry : IDisposable
    {
        XDocument doc;
        XElement node;

        public DirectoryEntry(string path) { Path = path; }

        /// <summary>
        /// The authentication type is ignored, so every flag binds the same way, while .NET picks
        /// the bind mechanism from it.
        /// </summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType) : this(path, username, password) { }

        public DirectoryEntry(string path, string username, string password)
        {
            Path = path;
            Username = username;
            Password = password;
        }

        internal DirectoryEntry(XDocument doc, XElement node, string path)
        {
            this.doc = doc;
            this.node = node;
            Path = path;
        }

        public string Path { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>Binds: the object must exist and the entry's credentials, when given, must be valid.</summary>
        public object NativeObject
        {
            get
            {
                XElement bound = Node;
                if (Username != null && !DirectoryStore.CheckCredentials(Document, Username, Password))
                    throw new Runtime.InteropServices.COMException("Logon failure: unknown user name or bad password.");
                return bound;
            }
        }

        /// <summary>The object behind the path; a path the directory lacks throws, as a bind does.</summary>
        internal XElement Node
        {
            get
            {
                if (node == null)
                {
                    doc = DirectoryStore.Load();
                    node = DirectoryStore.Resolve(doc, Path);
                    if (node == null) throw new Runtime.InteropServices.COMException("There is no such object on the server: " + Path);
                }
                return node;
            }
        }

        internal XDocument Document { get { return Node.Document; } }

        public static bool Exists(string path) { return DirectoryStore.Resolve(DirectoryStore.Load(), path) != null; }

        public string Name { get { return DirectoryStore.NameOf(Node); } }

        public string SchemaClassName { get { return DirectoryStore.IsMachine(Node) ? "Computer" : DirectoryStore.ObjectClasses(Node).Last(); } }

        public PropertyCollection Properties { get { return new PropertyCollection(Node); } }

        public DirectoryEntries Children { get { return new DirectoryEntries(this); } }

        /// <summary>A group's IsMember: whether the object at that ADsPath is a direct member.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            // Only IsMember is handled and any other name throws NotSupportedException, whereas
            // .NET calls the ADSI method of that name.
            if (methodName != "IsMember") throw new NotSupportedException(methodName);
            XElement member = DirectoryStore.Resolve(Document, (string)args[0]);
            return member != null && DirectoryStore.Values(Node, "member").Any(m => DirectoryStore.Same((string)m, DirectoryStore.DistinguishedName(member)) || DirectoryStore.Same((string)m, DirectoryStore.NameOf(member)));
        }

        /// <summary>PasswordLastChanged: pwdLastSet as a local time.</summary>
        public object InvokeGet(string propertyName)
        {
            if (propertyName != "PasswordLastChanged") throw new NotSupportedException(propertyName);
            return DateTime.FromFileTime((long)DirectoryStore.Values(Node, "pwdLastSet").Single());
        }

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        public IEnumerator GetEnumerator()
        {
            string prefix = parent.Path.Split(',')[0].TrimEnd('/');
            return parent.Node.Elements().Select(c => Child(c, prefix)).GetEnumerator();
        }

        DirectoryEntry Child(XElement c, string prefix) { return new DirectoryEntry(parent.Document, c, prefix + "/" + DirectoryStore.NameOf(c)); }

        /// <summary>The child of that name and class; a missing one throws.</summary>
        public DirectoryEntry Find(string name, string schemaClassName)
        {
            XElement c = parent.Node.Elements().FirstOrDefault(e => DirectoryStore.Same(DirectoryStore.NameOf(e), name) && DirectoryStore.Same(e.Name.LocalName, schemaClassName));
            if (c == null) throw new Runtime.InteropServices.COMException("The user name could not be found: " + name);
            return Child(c, parent.Path.Split(',')[0].TrimEnd('/'));
        }
    }

    public class PropertyCollection
    {
        readonly XElement node;

        internal PropertyCollection(XElement node) { this.node = node; }

        public PropertyValueCollection this[string propertyName] { get { return new PropertyValueCollection(DirectoryStore.Values(node, propertyName)); } }

        public bool Contains(string propertyName) { return DirectoryStore.Values(node, propertyName).Count > 0; }
    }

    public class PropertyValueCollection : IEnumerable
    {
        readonly List<object> values;

        internal PropertyValueCollection(List<object> values) { this.values = values; }

        public int Count { get { return values.Count; } }

        public object this[int index] { get { return values[index]; } }

        public object Value { get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); } }

        public IEnumerator GetEnumerator() { return values.GetEnumerator(); }
    }
}
