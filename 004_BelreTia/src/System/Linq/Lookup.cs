using System;
using System.Collections;
using System.Collections.Generic;
using LinqBridge;

namespace System.Linq
{
    /// <summary>
    /// Defines a lookup (keyed collection) that is produced by
    /// <see cref="Enumerable.ToLookup{TSource, TKey}(IEnumerable{TSource},Func{TSource,TKey})"/>
    /// and implemented by <see cref="IEnumerable{T}"/> operators that perform
    /// grouping.
    /// </summary>
    /// <remarks>
    /// This is a direct implementation of ILookup.
    /// </remarks>

    internal sealed class Lookup<TKey, TElement> : ILookup<TKey, TElement>
    {
        /// <summary>
        /// Groups are looked up by wrapped key, so a null key forms its own group. _orderedKeys
        /// records insertion order, which Dictionary enumeration does not promise.
        /// </summary>
        private readonly Dictionary<Key<TKey>, IGrouping<TKey, TElement>> _map;
        private readonly List<Key<TKey>> _orderedKeys;

        internal Lookup(IEqualityComparer<TKey> comparer)
        {
            _map = new Dictionary<Key<TKey>, IGrouping<TKey, TElement>>(new KeyComparer<TKey>(comparer));
            _orderedKeys = new List<Key<TKey>>();
        }

        /// <summary>
        /// A second grouping with an equal key makes Dictionary.Add throw, so callers must gather
        /// all elements for a key before adding it.
        /// </summary>
        internal void Add(IGrouping<TKey, TElement> item)
        {
            var key = new Key<TKey>(item.Key);
            _map.Add(key, item);
            _orderedKeys.Add(key);
        }

        /// <summary>
        /// Returns all the entries in the lookup, with the specified key. If
        /// no entries exist in the lookup, with the specified key, returns
        /// null.
        /// </summary>

        internal IEnumerable<TElement> Find(TKey key)
        {
            IGrouping<TKey, TElement> grouping;

            // Unlike the indexer, a missing key yields null here rather than an empty sequence.
            return !_map.TryGetValue(new Key<TKey>(key), out grouping)
                 ? null : grouping;
        }

        /// <summary>
        /// Gets the number of key/value collection pairs in the
        /// <see cref="ILookup{TKey,TElement}"/>.
        /// </summary>

        public int Count
        {
            get { return _map.Count; }
        }

        /// <summary>
        /// Gets the collection of values indexed by the specified key.
        /// </summary>

        public IEnumerable<TElement> this[TKey key]
        {
            get
            {
                IGrouping<TKey, TElement> grouping;
                // A missing key gives an empty sequence, never null and never an exception.
                return _map.TryGetValue(new Key<TKey>(key), out grouping) ? grouping : Enumerable.Empty<TElement>();
            }
        }

        /// <summary>
        /// Determines whether a specified key is in the
        /// <see cref="ILookup{TKey,TElement}"/>.
        /// </summary>

        public bool Contains(TKey key)
        {
            return _map.ContainsKey(new Key<TKey>(key));
        }

        /// <summary>
        /// Applies a transform function to each key and its associated
        /// values and returns the results.
        /// </summary>

        public IEnumerable<TResult> ApplyResultSelector<TResult>(Func<TKey, IEnumerable<TElement>, TResult> resultSelector)
        {
            if (resultSelector == null)
                throw new ArgumentNullException("resultSelector");

            // Walks the dictionary directly, so results follow dictionary order, not the insertion
            // order used by GetEnumerator.
            foreach (var pair in _map)
                yield return resultSelector(pair.Key.Value, pair.Value);
        }

        /// <summary>
        /// Gets the sequence of values indexed by a specified key.
        /// </summary>

        public IEnumerator<IGrouping<TKey, TElement>> GetEnumerator()
        {
            // Groupings come back in the order they were added.
            foreach (var key in _orderedKeys)
                yield return _map[key];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
