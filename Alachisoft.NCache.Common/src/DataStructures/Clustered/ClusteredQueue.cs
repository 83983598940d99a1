using System;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>
    /// First-in first-out contents of a queue data structure; items can also be read by position.
    /// </summary>
    public class ClusteredQueue<T> : ClusteredList<T>, ICloneable
    {
        public ClusteredQueue()
        {
        }

        public ClusteredQueue(IEnumerable<T> collection) : base(collection)
        {
        }

        public void Enqueue(T item)
        {
            Add(item);
        }

        public T Dequeue()
        {
            T item = this[0];
            RemoveAt(0);
            return item;
        }

        public T Peek()
        {
            return this[0];
        }

        public virtual object Clone()
        {
            return new ClusteredQueue<T>(this);
        }
    }
}
