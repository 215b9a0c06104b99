using System;
using System.Collections.Generic;
using System.Linq;


namespace BelreTia.Algorithms
{
    #region stuff
    /// <summary>
    /// Wraps a sorted list with a read cursor. Instances are ordered by the element under the
    /// cursor, which lets the heap merge many lists.
    /// </summary>
    class ComparableList<T> : IComparable<ComparableList<T>> where T : IComparable<T>
    {
        List<T> list;

        public int Position { get; set; }
        public int Count { get { return list.Count; } }

        public ComparableList(List<T> list)
        {
            this.list = list;
            // Sorts with the default comparer of T, which for strings can order differently from
            // the case-insensitive comparison in NumberOfUniqueStrings.
            this.list.Sort();
        }

        public int CompareTo(ComparableList<T> other)
        {
            if (Position >= Count) return -1;
            if (other.Position >= other.Count) return 1;

            // Position must be less than Count here, or the indexer throws.
            return this[Position].CompareTo(other[other.Position]);
        }


        public T this[int i] { get { return list[i]; } }
    }
    #endregion stuff

    class PriorityQueue<T> where T : IComparable<T>
    {
        Heap<T> heap;

        public bool Empty { get { return heap.Size == 0; } }

        public PriorityQueue(int capacity) { heap = new Heap<T>(capacity); }
        public PriorityQueue(T[] elems) { heap = new Heap<T>(elems); }

        public T Top() { return heap.Top(); }

        public T Pop()
        {
            T elem = heap.Top();
            heap.Remove(1);
            return elem;
        }

        public void Push(T elem) { heap.Add(elem); }
    }

    public partial class Heap<T> where T : IComparable<T>
    {
        /// <summary>
        /// The array is 1-based: slot 0 is never used, so the array is Capacity + 1 long.
        /// </summary>
        T[] arr;

        public int Size { get; set; }
        public int Capacity { get; private set; }

        public Heap(int capacity)
        {
            Capacity = capacity;
            Size = 0;
            arr = new T[Capacity + 1];
        }

        public Heap(T[] elems)
        {
            Capacity = Size = elems.Length;
            arr = new T[Capacity + 1];
            Array.Copy(elems, 0, arr, 1, Size);
            // Builds the heap from the bottom up, starting at the last node that has children.
            for (int i = Size / 2; i > 0; --i) Down(i);
        }

        public T Top()
        {
            if (Size == 0) throw new ArgumentOutOfRangeException("Heap.Minimum");
            return arr[1];
        }

        public void Add(T elem)
        {
            // The heap never grows, so adding past Capacity throws.
            if (Size == Capacity) throw new OverflowException("Heap.Add");
            Size++;
            arr[Size] = elem;
            Up(Size);
        }

        public void Remove(int pos)
        {
            if (pos > Size) throw new ArgumentOutOfRangeException("Heap.Remove");
            // The last element fills the hole. It may belong either above or below that spot, so
            // both Down and Up are run. If pos was the last slot, nothing is left to fix.
            arr[pos] = arr[Size];
            Size--;
            if (pos <= Size)
            {
                Down(pos);
                Up(pos);
            }
        }
        
        private void Swap(ref T a, ref T b)
        {
            T tmp = a;
            a = b;
            b = tmp;
        }
    }
}
