/*
 * Internal LINQ interfaces. A lookup maps each key to a sequence of elements and reports whether
 * it contains a key and how many keys it holds. An ordered sequence can be refined with a further
 * key selector, a comparer and a direction.
 */
namespace System.Linq 
{
    internal interface ILookup<TKey, TElement> : System.Collections.Generic.IEnumerable<IGrouping<TKey, TElement>>, System.Collections.IEnumerable 
    {
        bool Contains(TKey key);
        int Count { get; }
        System.Collections.Generic.IEnumerable<TElement> this[TKey key] { get; }
    }

    internal interface IOrderedEnumerable<TElement> : System.Collections.Generic.IEnumerable<TElement>, System.Collections.IEnumerable 
    {
        IOrderedEnumerable<TElement> CreateOrderedEnumerable<TKey>(Func<TElement, TKey> keySelector, System.Collections.Generic.IComparer<TKey> comparer, bool descending);
    }
}
