using System.Collections.Generic;
using System.Threading;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>
    /// A first-in first-out queue shared between threads: <see cref="remove"/> waits until an item
    /// is added.
    /// </summary>
    public class Queue
    {
        private readonly Queue<object> _items = new Queue<object>();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public void add(object obj)
        {
            lock (_items)
            {
                _items.Enqueue(obj);
                Monitor.Pulse(_items);
            }
        }

        /// <summary>Takes the oldest item, waiting for one while the queue is empty.</summary>
        public object remove()
        {
            lock (_items)
            {
                while (_items.Count == 0)
                    Monitor.Wait(_items);
                return _items.Dequeue();
            }
        }
    }
}
