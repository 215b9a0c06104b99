// Stand-in for System.DirectoryServices.DirectorySearcher: evaluates LDAP filters on the XML directory.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

    public enum ReferralChasingOption { None = 0, All = 0x60 }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            SearchRoot = searchRoot;
            Filter = "(objectClass=*)";
            SearchScope = SearchScope.Subtree;
            PropertiesToLoad = new StringCollection();
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad) : this(searchRoot, filter, propertiesToLoad, SearchScope.Subtree) { }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope) : this(searchRoot)
        {
            Filter = filter;
            SearchScope = scope;
            if (propertiesToLoad != null) PropertiesToLoad.AddRange(propertiesToLoad);
        }

        public DirectoryEntry SearchRoot { get; set; }
        public int SizeLimit { get; set; }
        /// <summary>
        /// PageSize, CacheResults and ReferralChasing are stored but never read, so they change no
        /// result.
        /// </summary>
        public int PageSize { get; set; }
        public string Filter { get; set; }
        public SearchScope SearchScope { get; set; }
        public bool CacheResults { get; set; }
        public ReferralChasingOption ReferralChasing { get; set; }

        /// <summary>With a base search: the search runs over the objects the root's attribute of that name (e.g. member) names.</summary>
        public string AttributeScopeQuery { get; set; }
        public StringCollection PropertiesToLoad { get; private set; }

        /// <summary>Binds the root with its credentials (a bad one throws), then searches below it.</summary>
        public SearchResultCollection FindAll()
        {
            XElement root = (XElement)SearchRoot.NativeObject;
            IEnumerable<XElement> scope = SearchScope == SearchScope.Base ? new[] { root }
                : SearchScope == SearchScope.OneLevel ? root.Elements() : new[] { root }.Concat(root.Descendants().Where(d => d.Parent.Name == "Domain" || d.Parent.Name == "Machine"));
            if (!string.IsNullOrEmpty(AttributeScopeQuery))
                scope = DirectoryStore.Values(root, AttributeScopeQuery).SelectMany(v => root.Parent.Elements().Where(o => DirectoryStore.Same((string)v, DirectoryStore.DistinguishedName(o)) || DirectoryStore.Same((string)v, DirectoryStore.NameOf(o))));
            LdapFilter filter = LdapFilter.Parse(Filter);
            string[] load = PropertiesToLoad.Cast<string>().ToArray();
            IEnumerable<XElement> found = scope.Where(filter.Matches);
            if (SizeLimit > 0) found = found.Take(SizeLimit);
            return new SearchResultCollection(found.Select(o => new SearchResult(SearchRoot, o, load)).ToList());
        }

        public SearchResult FindOne() { return FindAll().Cast<SearchResult>().FirstOrDefault(); }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results) { this.results = results; }

        public int Count { get { return results.Count; } }
        public SearchResult this[int index] { get { return results[index]; } }
        public IEnumerator GetEnumerator() { return results.GetEnumerator(); }
        public void Dispose() { }
    }

    public class SearchResult
    {
        readonly XElement node;
        readonly DirectoryEntry root;

        internal SearchResult(DirectoryEntry root, XElement node, string[] load)
        {
            this.root = root;
            this.node = node;
            IEnumerable<string> names = load.Length == 0 ? DirectoryStore.Names(node) : load;
            Properties = new ResultPropertyCollection();
            foreach (string name in names.Concat(new[] { "adspath" }))
            {
                List<object> values = name.Equals("adspath", StringComparison.OrdinalIgnoreCase)
                    ? new List<object> { Path } : DirectoryStore.Values(node, name);
                if (values.Count > 0) Properties.Set(name.ToLowerInvariant(), values);
            }
        }

        public string Path { get { return "LDAP://" + DirectoryStore.DistinguishedName(node); } }

        public ResultPropertyCollection Properties { get; private set; }

        /// <summary>The found object, bound with the search root's credentials.</summary>
        public DirectoryEntry GetDirectoryEntry() { return new DirectoryEntry(root.Document, node, Path) { Username = root.Username, Password = root.Password }; }
    }

    public class ResultPropertyCollection : IEnumerable
    {
        readonly Dictionary<string, ResultPropertyValueCollection> values = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal void Set(string name, List<object> list) { values[name] = new ResultPropertyValueCollection(list); }

        /// <summary>An attribute the result lacks gives an empty collection.</summary>
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                ResultPropertyValueCollection v;
                return values.TryGetValue(name, out v) ? v : new ResultPropertyValueCollection(new List<object>());
            }
        }

        public ICollection PropertyNames { get { return values.Keys; } }
        public bool Contains(string propertyName) { return values.ContainsKey(propertyName); }
        public int Count { get { return values.Count; } }
        public IEnumerator GetEnumerator() { return values.Values.GetEnumerator(); }
    }

    public class ResultPropertyValueCollection : IEnumerable
    {
        readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values) { this.values = values; }

        public int Count { get { return values.Count; } }
        public object this[int index] { get { return values[index]; } }
        public IEnumerator GetEnumerator() { return values.GetEnumerator(); }
    }

    /// <summary>
    /// An LDAP search filter (RFC 4515): and, or, not, equality with \xx escapes, presence, and the
    /// bitwise-AND matching rule 1.2.840.113556.1.4.803.
    /// </summary>
    internal class LdapFilter
    {
        char op;                 // '&', '|', '!' or '=' for an item
        List<LdapFilter> parts;
        string attribute, rule, value;

        public static LdapFilter Parse(string text)
        {
            int pos = 0;
            text = text.Trim();
            if (!text.StartsWith("(")) text = "(" + text + ")";
            LdapFilter f = Parse(text, ref pos);
            if (pos != text.Length) throw new ArgumentException("The search filter is invalid: " + text);
            return f;
        }

        static LdapFilter Parse(string text, ref int pos)
        {
            if (pos >= text.Length || text[pos] != '(') throw new ArgumentException("The search filter is invalid: " + text);
            pos++;
            LdapFilter f = new LdapFilter();
            char c = text[pos];
            if (c == '&' || c == '|' || c == '!')
            {
                f.op = c;
                f.parts = new List<LdapFilter>();
                pos++;
                while (pos < text.Length && text[pos] == '(') f.parts.Add(Parse(text, ref pos));
            }
            else
            {
                int end = text.IndexOf(')', pos);
                if (end < 0) throw new ArgumentException("The search filter is invalid: " + text);
                string item = text.Substring(pos, end - pos);
                int eq = item.IndexOf('=');
                if (eq <= 0) throw new ArgumentException("The search filter is invalid: " + text);
                string left = item.Substring(0, eq).TrimEnd(':');
                string[] l = left.Split(':');
                f.op = '=';
                f.attribute = l[0];
                f.rule = l.Length > 1 ? l[l.Length - 1] : null;
                f.value = item.Substring(eq + 1);
                pos = end;
            }
            if (pos >= text.Length || text[pos] != ')') throw new ArgumentException("The search filter is invalid: " + text);
            pos++;
            return f;
        }

        static string Unescape(string v)
        {
            var sb = new Text.StringBuilder();
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] == '\\' && i + 2 < v.Length)
                {
                    sb.Append((char)Convert.ToInt32(v.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else sb.Append(v[i]);
            }
            return sb.ToString();
        }

        public bool Matches(XElement o)
        {
            switch (op)
            {
                case '&': return parts.All(p => p.Matches(o));
                case '|': return parts.Any(p => p.Matches(o));
                case '!': return !parts[0].Matches(o);
            }
            List<object> values = DirectoryStore.Values(o, attribute);
            // Only a lone * means presence. A pattern such as ab* is compared as literal text, and
            // >=, <= and ~= never match, whereas LDAP supports substring and ordering matches.
            if (value == "*") return values.Count > 0;
            if (rule == "1.2.840.113556.1.4.803")
            {
                long mask = long.Parse(value);
                return values.Any(v => (Convert.ToInt64(v) & mask) == mask);
            }
            string wanted = Unescape(value);
            return values.Any(v => string.Equals(AsText(v), wanted, StringComparison.OrdinalIgnoreCase));
        }

        static string AsText(object v) { return v is byte[] ? Convert.ToBase64String((byte[])v) : Convert.ToString(v, Globalization.CultureInfo.InvariantCulture); }
    }
}
