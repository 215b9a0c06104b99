using System.Collections.Generic;
using Newtonsoft.Json;

namespace BelreTia.BusinessCards
{
    /// <summary>
    /// Represent the collection of property names
    /// </summary>
    [JsonArray]
    public class PropertyCollection : ICollection<Property>
    {
        /// <summary>
        /// Internal dictionary
        /// </summary>
        private readonly Dictionary<string, Property> _dict;

        /// <summary>
        /// A collection with default properties
        /// </summary>
        private static volatile PropertyCollection _defaultProperties;

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyCollection"/> class.
        /// </summary>
        public PropertyCollection()
        {
            // Entries are keyed by DisplayName, not by Property equality. Two properties with the
            // same InternalName but different display names can both be held, while a repeated
            // display name cannot.
            _dict = new Dictionary<string, Property>();
        }

        #region ICollection-implementation

        /// <summary>
        /// Adds the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        public void Add(Property item)
        {
            // A repeated DisplayName makes this throw ArgumentException, and a null DisplayName
            // throws ArgumentNullException.
            _dict.Add(item.DisplayName, item);
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            _dict.Clear();
        }

        /// <summary>
        /// Determines whether this instance contains the object with the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>
        ///   <c>true</c> if this instance contains the object with the specified key; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(string key)
        {
            return _dict.ContainsKey(key);
        }

        /// <summary>
        /// Determines whether this instance contains the object with a specified name.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        ///   <c>true</c> if this instance contains the object with a specified name; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(Property item)
        {
            // Matches on DisplayName only. InternalName and type are ignored.
            return _dict.ContainsKey(item.DisplayName);
        }

        /// <summary>
        /// Copies to.
        /// </summary>
        /// <param name="array">The array.</param>
        /// <param name="arrayIndex">Index of the array.</param>
        public void CopyTo(Property[] array, int arrayIndex)
        {
            // Items are copied in the dictionary's value order.
            _dict.Values.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of elements contained in this <see cref="PropertyCollection"/>.
        /// </summary>
        public int Count
        {
            get { return _dict.Count; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="PropertyCollection"/> is read only.
        /// </summary>
        /// <value><c>true</c> if this instance is read only; otherwise, <c>false</c>.</value>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the specified item from the current instance.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns><c>true</c> if elem were removed.</returns>
        public bool Remove(Property item)
        {
            // Removes whichever entry holds item's DisplayName, even if it is a different
            // Property.
            return _dict.Remove(item.DisplayName);
        }

        /// <summary>
        /// Gets or sets the <see cref="BelreTia.BusinessCards.Property"/> with the specified key.
        /// </summary>
        public Property this[string key]
        {
            // The getter throws KeyNotFoundException for an unknown name. The setter adds or
            // replaces, skipping the duplicate check in Add.
            get { return _dict[key]; }
            set { _dict[key] = value; }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1"/> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<Property> GetEnumerator()
        {
            return _dict.Values.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _dict.Values.GetEnumerator();
        }

        #endregion

        /// <summary>
        /// Adds the uncontained items from specified properties.
        /// </summary>
        /// <param name="properties">The properties.</param>
        public void Union(PropertyCollection properties)
        {
            // Names already present keep their current entry, and incoming entries with those
            // names are skipped.
            foreach (var property in properties)
            {
                if (!Contains(property))
                    Add(property);
            }
        }

        /// <summary>
        /// Gets the default property collection.
        /// </summary>
        /// <value>The default property collection.</value>
        public static PropertyCollection DefaultPropertyCollection
        {
            get
            {
                // initialize from Globals
                if (_defaultProperties == null)
                {
                    // Built on first use and then shared. Every caller gets the same mutable
                    // instance, so changes made through it persist for later callers. An AD and an
                    // SP property with the same DisplayName would make Add throw here. It is filled
                    // before it is shared, so a request that reads it meanwhile never sees it half built.
                    var defaultProperties = new PropertyCollection();
                    foreach (var item in Globals.CommonADProperties)
                        defaultProperties.Add(item);
                    foreach (var item in Globals.CommonSPProperties)
                        defaultProperties.Add(item);
                    _defaultProperties = defaultProperties;
                }

                return _defaultProperties;
            }
        }
    }
}
