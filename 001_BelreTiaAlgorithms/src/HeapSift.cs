using System;

namespace BelreTia.Algorithms
{
    public partial class Heap<T> where T : IComparable<T>
    {
        /// <summary>
        /// Moves the element at pos towards the root while it is smaller than its parent.
        /// </summary>
        private void Up(int pos)
        {
            for (; pos > 1 && arr[pos].CompareTo(arr[pos / 2]) < 0; pos /= 2) Swap(ref arr[pos], ref arr[pos / 2]);
        }

        /// <summary>
        /// Moves the element at pos towards the leaves while a child is smaller than it.
        /// </summary>
        private void Down(int pos)
        {
            while (2 * pos <= Size)
            {
                int child = 2 * pos;
                if (child < Size && arr[child + 1].CompareTo(arr[child]) < 0) child++;
                if (arr[child].CompareTo(arr[pos]) >= 0) break;
                Swap(ref arr[pos], ref arr[child]);
                pos = child;
            }
        }
    }
}
