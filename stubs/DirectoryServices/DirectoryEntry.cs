// Stand-in for System.DirectoryServices.DirectoryEntry on the XML directory (DirectoryStore).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        XDocument doc;
        XElement node;

        public DirectoryEntry(string path) { Path = path; }

        internal DirectoryEntry(XDocument doc, XElement node, string path)
        {
            this.doc = doc;
            this.node = node;
            Path = path;
        }

        public string Path { get; set; }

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

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        public IEnumerator GetEnumerator()
        {
            string prefix = parent.Path.Split(',')[0].TrimEnd('/');
            return parent.Node.Elements().Select(c => new DirectoryEntry(parent.Document, c, prefix + "/" + DirectoryStore.NameOf(c))).GetEnumerator();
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
