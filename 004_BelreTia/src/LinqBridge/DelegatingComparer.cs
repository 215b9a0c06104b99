using System;
using System.Collections.Generic;

namespace LinqBridge
{
    /// <summary>
    /// A comparer that lets the caller specify the function that will
    /// perform the comparison. It is up to the caller to ensure that the
    /// implementation of the comparison function is correct.
    /// </summary>

    internal sealed class DelegatingComparer<T> : IComparer<T>
    {
        private readonly Func<T, T, int> _comparer;

        /// <summary>
        /// Wraps a comparison function wherever an IComparer&lt;T&gt; is needed. A null function is
        /// rejected at construction, not on first use.
        /// </summary>
        public DelegatingComparer(Func<T, T, int> comparer)
        {
            if (comparer == null)
                throw new ArgumentNullException("comparer");

            _comparer = comparer;
        }

        public int Compare(T x, T y)
        {
            return _comparer(x, y);
        }
    }
}
