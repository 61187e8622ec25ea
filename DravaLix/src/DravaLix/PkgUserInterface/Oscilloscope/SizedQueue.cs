using System.Collections.Generic;

namespace DravaLix.PkgUserInterface.Oscilloscope
{
    public sealed class SizedQueue<T> : Queue<T>
    {
        public int FixedCapacity { get; }
        public SizedQueue(int fixedCapacity) : base() => this.FixedCapacity = fixedCapacity;

        /// <summary>
        /// If the total number of item exceeds the capacity, the oldest ones automatically dequeues.
        /// </summary>
        /// <returns>The dequeued value, if any.</returns>
        public new T Enqueue(T item)
        {
            base.Enqueue(item);
            // Each call adds exactly one item, so removing one keeps Count at or below
            // FixedCapacity.
            if (Count > FixedCapacity)
            {
                return Dequeue();
            }
            // Returns default (null or zero) when nothing was dropped, so it cannot be told apart
            // from a dropped default value.
            return default;
        }
    }
}
