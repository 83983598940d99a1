/*
 * Keeps a size-bounded FIFO of replication entries, each holding a cache key, its operation size,
 * item version, source cache ID and redo count. Entries sit in a Hashtable keyed by a rising
 * sequence number: Enqueue advances _tail and stores the entry under it, and Dequeue advances
 * _head and removes the entry under it. Both counters wrap from int.MaxValue back to 0. Every
 * state change happens under _syncMutex, whose monitor also lets WaitForItem block until Enqueue,
 * PulseQueue or Dispose pulses it. After each change the count and total size are pushed to the
 * perf counters.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Bridging.Statistics;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Threading;

namespace Alachisoft.NCache.Bridging.Queues
{
    internal class SimpleQueue : ISimpleQueue, IDisposable
    {
        private readonly Hashtable _queue = new Hashtable();
        bool _tailMaxReached;
        int _tail = -1;
        int _head = -1;
        long _count;

        readonly object _syncMutex = new object();
        readonly Latch _statusLatch = new Latch(QueueStatus.Initialized);


        /// <summary>
        /// Capacity in the same units as operationSize; Enqueue compares the running _currentSize
        /// against it.
        /// </summary>
        private readonly long _queueSize;
        private long _currentSize;
        private StatsCounter _perfStatsColl;

        internal SimpleQueue(long queueSize, StatsCounter perfStatsColl)
        {
            _queueSize = queueSize;
            _perfStatsColl = perfStatsColl;
        }



        public string SimpleQueueStatus()
        {
            var status = string.Empty;

            if (_statusLatch != null)
            {
                if (_statusLatch.IsAnyBitsSet(QueueStatus.Disposing)) status += "DISPOSING ; ";
                if (_statusLatch.IsAnyBitsSet(QueueStatus.Full)) status += "FULL ; ";
                if (_statusLatch.IsAnyBitsSet(QueueStatus.Initialized)) status += "INITIALIZED ; ";
                if (_statusLatch.IsAnyBitsSet(QueueStatus.UnderStateTransfer)) status += "UNDER_STATE_TXFER ; ";
            }

            return status;
        }
        #region ISimpleQueue Members

        public long Count
        {
            get { return _count; }
        }

        public string Name
        {
            get { return "SimpleQueue"; }
        }

        public bool IsFull
        {
            get { return _queue.Count >= 5; }
        }

        public EnqueuResult Enqueue(object cacheKey, int operationSize, ulong itemVersion, string srcCacheUniqueID, int redoCount)
        {
            lock (_syncMutex)
            {
                // Rejects an entry that would exceed the capacity: with capacity 100 and 90 in
                // use, a 20-unit operation returns QueueFull and sets the Full bit, while a
                // 10-unit one fits exactly.
                if (_currentSize + operationSize > _queueSize)
                {
                    _statusLatch.SetStatusBit(QueueStatus.Full, QueueStatus.Initialized);
                    return EnqueuResult.QueueFull;
                }

                // On reaching int.MaxValue the tail restarts, so the next key is 0.
                // _tailMaxReached tells Dequeue that a tail below the head still means pending
                // entries.
                if (_tail == int.MaxValue)
                {
                    _tail = -1;
                    _tailMaxReached = true;
                }

                int myTail = System.Threading.Interlocked.Increment(ref _tail);
                lock (_queue.SyncRoot)
                {
                    _queue.Add(myTail, new QueueObject(cacheKey, operationSize, itemVersion, srcCacheUniqueID, redoCount));
                    _currentSize += operationSize;
                    System.Threading.Interlocked.Increment(ref _count);
                    UpdatePerfStats();

                    // Wakes any thread blocked in WaitForItem now that an entry exists.
                    System.Threading.Monitor.PulseAll(_syncMutex);

                }
            }
            return EnqueuResult.Success;
        }

        /// <summary>
        /// Taken from Dequeue to get only keys without removing them from queue.
        /// </summary>
        public object[] GetKeyList()
        {
            lock (_syncMutex)
            {
                // Entries stay in the queue, and the keys come in Hashtable enumeration order, not
                // queue order.
                var objs = new object[_queue.Count];
                int i = 0;
                foreach (var queueObject in _queue.Values)
                {
                    objs[i] = ((QueueObject)queueObject).Value;
                    i++;
                }

                return objs;
            }
        }

        /// <summary>
        /// Dequeues, updates stats as well
        /// </summary>
        public object Dequeue(out ulong itemVersion, out string srcCacheUniqueID, out int redoCount)
        {
            object ret = null;
            itemVersion = 0;
            srcCacheUniqueID = string.Empty;
            redoCount = 0;

            lock (_syncMutex)
            {
                while (ret == null)
                {
                    // The queue is empty when the head has caught up with the tail and the tail
                    // has not wrapped; the method then returns null with default out values.
                    if (_head >= _tail && !_tailMaxReached)
                        break;

                    // Mirrors the tail wrap: the head restarts at -1 so it next reads key 0, and
                    // clearing the flag restores the normal head-below-tail check.
                    if (_head == int.MaxValue)
                    {
                        _head = -1;
                        _tailMaxReached = false;
                    }

                    int myHead = System.Threading.Interlocked.Increment(ref _head);

                    lock (_queue.SyncRoot)
                    {
                        QueueObject queueObj = (QueueObject)_queue[myHead];

                        ret = queueObj.Value;
                        itemVersion = queueObj.ItemVersion;
                        srcCacheUniqueID = queueObj.SrcCacheUniqueID;
                        redoCount = queueObj.RedoCount;
                        System.Threading.Interlocked.Decrement(ref _count);
                        _queue.Remove(myHead);
                        _currentSize = _currentSize - queueObj.OperationSize;

                        UpdatePerfStats();
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Clears queue, doesn't wait for queue locks.
        /// </summary>
        public void ClearInternal()
        {
            lock (_syncMutex)
            {
                _statusLatch.SetStatusBit(QueueStatus.Full, QueueStatus.Initialized);
                // Drops every entry and returns head and tail to -1, so the next Enqueue uses key
                // 0.
                _queue.Clear();
                _tail = _head = -1;
                _count = 0;
                _currentSize = 0;
                UpdatePerfStats();
            }

        }

        public void WaitForItem(int wait_timeout)
        {
            lock (_syncMutex)
            {
                // Returns at once during disposal or when entries exist. Otherwise it waits until
                // a pulse arrives or wait_timeout milliseconds pass, and any exception from the
                // wait is ignored.
                if (_statusLatch.IsAnyBitsSet(QueueStatus.Disposing)) return;

                if (_count > 0) return;
                try
                {
                    System.Threading.Monitor.Wait(_syncMutex, wait_timeout);
                }
                catch (Exception)
                {
                }
            }
        }

        public void PulseQueue()
        {
            lock (_syncMutex)
            {
                System.Threading.Monitor.PulseAll(_syncMutex);

            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Disposing is set before the pulse, so woken and later callers of WaitForItem return
            // immediately instead of waiting again.
            _statusLatch.SetStatusBit(QueueStatus.Disposing, QueueStatus.Full | QueueStatus.Initialized);

            if (_perfStatsColl != null)
                _perfStatsColl.Dispose();

            lock (_syncMutex)
            {
                System.Threading.Monitor.PulseAll(_syncMutex);
            }
        }
        #endregion


        public void UpdatePerfStats()
        {
            if (_perfStatsColl != null)
            {
                _perfStatsColl.UpdateReplicatorVirtualQueueCountStats(_count);
                _perfStatsColl.UpdateReplicatorVirtualQueueSize(_currentSize);
            }
        }
    }
}
