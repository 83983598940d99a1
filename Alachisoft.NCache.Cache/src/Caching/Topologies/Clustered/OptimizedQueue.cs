using Alachisoft.NCache.Common.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The queue of operations waiting to be sent on: one operation per key, a newer one for the
    /// same key replacing the older; <see cref="Size"/> is the sum of the queued operations' sizes.
    /// Not thread-safe; callers lock.
    /// </summary>
    public class OptimizedQueue
    {
        private readonly OptimizedQueue<object, IOptimizedQueueOperation> _queue = new OptimizedQueue<object, IOptimizedQueueOperation>();
        private long _size;

        public int Count
        {
            get { return _queue.Count; }
        }

        public long Size
        {
            get { return _size; }
        }

        public void Enqueue(object key, IOptimizedQueueOperation operation)
        {
            IOptimizedQueueOperation replaced;
            if (!_queue.Enqueue(key, operation, out replaced) && replaced != null)
                _size -= replaced.Size;
            _size += operation.Size;
        }

        public IOptimizedQueueOperation Dequeue()
        {
            IOptimizedQueueOperation operation = _queue.Dequeue();
            _size -= operation.Size;
            return operation;
        }

        public void Clear()
        {
            _queue.Clear();
            _size = 0;
        }
    }
}
