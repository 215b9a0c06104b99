using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BelreTia.Algorithms
{
    /// <summary>
    /// Distinct items in the order they were added. Strings are matched ignoring case, because the
    /// directory gives attribute names back in lower case (e.g. "displayname" for "displayName").
    /// </summary>
    public class Set<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly HashSet<T> _index = new HashSet<T>(typeof(T) == typeof(string) ? (IEqualityComparer<T>)StringComparer.OrdinalIgnoreCase : EqualityComparer<T>.Default);

        public Set(IEnumerable<T> items)
        {
            foreach (T item in items)
                Add(item);
        }

        public bool Contains(T item)
        {
            return _index.Contains(item);
        }

        public void Add(T item)
        {
            if (_index.Add(item))
                _items.Add(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    static internal class Algo
    {
        /// <summary>
        /// The items of the sorted sequence that have no equal in the other one, in their order.
        /// </summary>
        public static IEnumerable<T> Difference<T>(this IEnumerable<T> sorted, IEnumerable<T> other) where T : IEquatable<T>
        {
            return sorted.Where(item => !other.Any(o => item.Equals(o)));
        }
    }
}
