/*
 * Keeps Property items in a dictionary keyed by DisplayName, exposes them as an ICollection, and
 * serializes to JSON as an array. Union merges in another collection without replacing entries.
 * DefaultPropertyCollection is built once from the common AD and SP properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace HarePoint.BusinessCards
{
    [JsonArray]
    public class PropertyCollection : ICollection<Property>
    {
        /// <summary>
        /// At most one property per display name.
        /// </summary>
        private readonly Dictionary<string, Property> _dict;

        public PropertyCollection()
        {
            _dict = new Dictionary<string, Property>();
        }

        public void Add(Property item)
        {
            // Throws ArgumentException when the display name is already present.
            _dict.Add(item.DisplayName, item);
        }

        public void Clear()
        {
            _dict.Clear();
        }

        public bool Contains(string key)
        {
            return _dict.ContainsKey(key);
        }

        /// <summary>
        /// Matches by display name only, so a different Property with the same name counts as
        /// contained.
        /// </summary>
        public bool Contains(Property item)
        {
            return _dict.ContainsKey(item.DisplayName);
        }

        public void CopyTo(Property[] array, int arrayIndex)
        {
            // Copies in the dictionary's enumeration order.
            _dict.Values.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _dict.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(Property item)
        {
            return _dict.Remove(item.DisplayName);
        }

        public Property this[string key]
        {
            // The getter throws KeyNotFoundException for an unknown name. The setter stores under
            // the key given, not under value.DisplayName, and replaces an existing entry instead
            // of throwing.
            get { return _dict[key]; }
            set { _dict[key] = value; }
        }

        public IEnumerator<Property> GetEnumerator()
        {
            return _dict.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _dict.Values.GetEnumerator();
        }

        public void Union(PropertyCollection properties)
        {
            // Existing entries win: merging {A, B} into {A} adds only B and keeps the original A.
            foreach (Property property in properties.Where(property => !Contains(property)))
                Add(property);
        }

        private static volatile PropertyCollection _defaultProperties;

        public static PropertyCollection DefaultPropertyCollection
        {
            get 
            {
                if (_defaultProperties == null)
                {
                    // Filled before it is shared, so a request that reads it meanwhile never sees it half built.
                    var defaultProperties = new PropertyCollection();
                    foreach (var commonProperty in Globals.CommonADProperties)
                        defaultProperties.Add(commonProperty);
                    foreach (var commonProperty in Globals.CommonSPProperties)
                        defaultProperties.Add(commonProperty);
                    // Two requests may each build a collection. Each result is complete, and the
                    // later write is the one kept.
                    _defaultProperties = defaultProperties;
                }
                return _defaultProperties;
            }
        }
    }
}
