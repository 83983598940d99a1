using System.Collections;
using System.Collections.Generic;

namespace Alachisoft.NCache.Common.Collections.Generic
{
    /// <summary>
    /// A first-in first-out queue that holds at most one item per key: queuing a key again drops
    /// its older item and puts the new one at the back. Not thread-safe; callers lock.
    /// </summary>
    public class OptimizedQueue<TKey, TValue> : IEnumerable<TValue>
    {
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _items = new LinkedList<KeyValuePair<TKey, TValue>>();
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _index = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

        private long _size;

        public OptimizedQueue()
        {
        }

        public OptimizedQueue(int capacity)
        {
            _index = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(capacity);
        }

        public int Count => _items.Count;

        /// <summary>Sum of the sizes of the queued items that tell their size (<see cref="ISizable"/>).</summary>
        public long Size => _size;

        private static long SizeOf(TValue value)
        {
            return value is ISizable sizable ? sizable.Size : 0;
        }

        /// <returns>True when the key was not queued yet; false when its older item was replaced.</returns>
        public bool Enqueue(TKey key, TValue value, out TValue removedValue)
        {
            removedValue = default(TValue);
            bool isNew = true;
            if (_index.TryGetValue(key, out var node))
            {
                removedValue = node.Value.Value;
                _size -= SizeOf(removedValue);
                _items.Remove(node);
                isNew = false;
            }
            _index[key] = _items.AddLast(new KeyValuePair<TKey, TValue>(key, value));
            _size += SizeOf(value);
            return isNew;
        }

        public bool Enqueue(TKey key, TValue value)
        {
            return Enqueue(key, value, out _);
        }

        public TValue Dequeue()
        {
            var first = _items.First;
            _items.RemoveFirst();
            _index.Remove(first.Value.Key);
            _size -= SizeOf(first.Value.Value);
            return first.Value.Value;
        }

        /// <summary>Takes the first key and item; both are left at their defaults when the queue is empty.</summary>
        public void Dequeue(out TKey key, out TValue value)
        {
            key = default(TKey);
            value = default(TValue);
            if (_items.Count == 0)
                return;
            key = _items.First.Value.Key;
            value = Dequeue();
        }

        public TValue GetLastQueuedItem()
        {
            return _items.Last == null ? default(TValue) : _items.Last.Value.Value;
        }

        public bool ContainsKey(TKey key)
        {
            return _index.ContainsKey(key);
        }

        public bool Remove(TKey key)
        {
            if (!_index.TryGetValue(key, out var node))
                return false;
            _items.Remove(node);
            _index.Remove(key);
            _size -= SizeOf(node.Value.Value);
            return true;
        }

        public void Clear()
        {
            _items.Clear();
            _index.Clear();
            _size = 0;
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            foreach (var item in _items)
                yield return item.Value;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
