using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.JSON;

namespace Alachisoft.NCache.Common.DataStructures.Clustered
{
    /// <summary>
    /// Contents of a queue data structure. Every value enqueued gets an id of its own, which the
    /// persistence store keys it by.
    /// </summary>
    public class ClusteredQueueWithId<T> : ClusteredQueue<T> where T : ExtendedJsonValueBase
    {
        private int _lastId;

        public ClusteredQueueWithId()
        {
        }

        public ClusteredQueueWithId(ClusteredQueueWithId<T> queue) : base(queue)
        {
            _lastId = queue._lastId;
        }

        /// <summary><paramref name="opId"/> is the id the item got.</summary>
        public void Enqueue(T item, out int opId)
        {
            item.Id = ++_lastId;
            Enqueue(item);
            opId = item.Id;
        }

        /// <summary><paramref name="size"/> is the items' in-memory size, <paramref name="opId"/> the last id given.</summary>
        public void EnqueueBulk(IEnumerable<T> items, out int size, out int opId)
        {
            size = 0;
            opId = _lastId;
            foreach (T item in items)
            {
                Enqueue(item, out opId);
                size += item.InMemorySize;
            }
        }

        /// <summary>Takes up to <paramref name="maxItems"/> items from the front.</summary>
        public IList<T> DequeueBulk(int maxItems)
        {
            List<T> items = this.Take(maxItems).ToList();
            RemoveRange(0, items.Count);
            return items;
        }

        public T GetElement(int index)
        {
            return this[index];
        }

        public void SetElement(int index, T item)
        {
            this[index] = item;
        }

        public override object Clone()
        {
            return new ClusteredQueueWithId<T>(this);
        }
    }
}
