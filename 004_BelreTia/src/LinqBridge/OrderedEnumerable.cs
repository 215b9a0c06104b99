using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LinqBridge
{
    /// <summary>
    /// Implementation of IOrderedEnumerable.
    /// </summary>
    /// <remarks>
    /// This is necessary for OrderBy to satisfy the spec: "Because the
    /// object returned by OrderBy is an IOrderedEnumerable, it can be the
    /// source of another OrderBy or ThenBy operation. This enables the
    /// creation of OrderBy and ThenBy operations that represent an ordering
    /// by multiple keys."
    /// </remarks>

    internal sealed class OrderedEnumerable<T, K> : IOrderedEnumerable<T>
    {
        private readonly IEnumerable<T> _source;

        /// <summary>
        /// Takes the materialized items and the comparer for lower-priority keys, and returns the
        /// full index comparer. Each ThenBy passes its own key comparer to its parent's composer as
        /// the tie-breaker.
        /// </summary>
        private readonly Func<T[], IComparer<int>, IComparer<int>>
            _comparerComposer;

        /// <summary>
        /// The root composer returns the incoming comparer unchanged, so the first key is the
        /// primary ordering.
        /// </summary>
        public OrderedEnumerable(IEnumerable<T> source, Func<T, K> keySelector, IComparer<K> comparer, bool descending) :
            this(source, (_, next) => next, keySelector, comparer, descending)
        { }

        private OrderedEnumerable(IEnumerable<T> source,
                                  Func<T[], IComparer<int>, IComparer<int>> parent,
                                  Func<T, K> keySelector, IComparer<K> comparer, bool descending)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (keySelector == null) throw new ArgumentNullException("keySelector");

            _source = source;

            comparer = comparer ?? Comparer<K>.Default;
            var direction = descending ? -1 : 1;

            _comparerComposer = (items, next) => 
            {
                // Keys are computed once per item for each enumeration, not once per comparison.
                var keys = new K[items.Length]; // computed keys
                for (var i = 0; i < items.Length; i++)
                    keys[i] = keySelector(items[i]);
                return parent(items, new DelegatingComparer<int>((i, j) =>
                {
                    // Descending only negates the result. Ties fall through to the next key.
                    var order = direction * comparer.Compare(keys[i], keys[j]);
                    return order == 0 ? next.Compare(i, j) : order;
                }));
            };
        }

        public IOrderedEnumerable<T> CreateOrderedEnumerable<KK>(Func<T, KK> keySelector, IComparer<KK> comparer, bool descending)
        {
            return new OrderedEnumerable<T, KK>(_source, _comparerComposer, keySelector, comparer, descending);
        }

        public IEnumerator<T> GetEnumerator()
        {
            var items = _source.ToArray();

            // The last tie-breaker compares original positions, which makes the sort stable even
            // though Array.Sort is not.
            var finalComparer = _comparerComposer(items, new DelegatingComparer<int>((i, j) => i.CompareTo(j)));

            var indicies = new int[items.Length];
            for (var i = 0; i < indicies.Length; i++)
                indicies[i] = i;

            // The items move in step with their indices. The comparer only sees original
            // positions, which still index the keys computed before sorting.
            Array.Sort(indicies, items, finalComparer);

            return ((IEnumerable<T>)items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
