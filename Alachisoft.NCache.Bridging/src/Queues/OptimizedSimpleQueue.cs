/*
 * An in-memory queue of QueueObject entries keyed by cache key, with a size cap, a monitor that
 * consumers wait on, and perf counters refreshed after every change. Enqueue refuses new entries
 * with Full once the queue's Size passes the cap; otherwise it adds the entry under the lock and
 * wakes any waiters. A consumer calls WaitForItem and then Dequeue, which returns the stored key
 * and hands back its version, source cache id and redo count. Dispose sets DISPOSING and pulses
 * the monitor, so waiting threads return instead of waiting out their timeout.
 */
using Alachisoft.NCache.Common.Collections.Generic;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Bridging.Statistics;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Bridging.Queues
{
    /// <summary>
    /// General purpose queue of different items. The queue is optimized for persistent storage.
    /// </summary>
    internal class OptimizedSimpleQueue : ISimpleQueue
    {
        /// <summary>
        /// Monitor that Enqueue, PulseQueue and Dispose pulse and WaitForItem waits on. It also
        /// keeps Enqueue's insert and ClearInternal from running at the same time.
        /// </summary>
        private readonly object _syncMutex = new object();
        private OptimizedQueue<object, QueueObject> _queue = null;
        /// <summary>
        /// Cap compared against _queue.Size in Enqueue. It is fixed at construction.
        /// </summary>
        private readonly long _queueSize = 0;
        /// <summary>
        /// Status bits from QueueStatus. Dispose adds DISPOSING, which makes WaitForItem return at
        /// once.
        /// </summary>
        private readonly Latch _statusLatch = new Latch(QueueStatus.INITIALIZED);
        private StatsCounter _perfStatsColl;

        internal OptimizedSimpleQueue(long queueSize, StatsCounter perfStatsColl)
        {
            _queueSize = queueSize;
            _perfStatsColl = perfStatsColl;
            _queue = new OptimizedQueue<object, QueueObject>(1000);
        }

        
        public long Count
        {
            get
            {
                return _queue.Count;
            }
        }

        public EnqueuResult Enqueue(object cacheKey, int operationSize, ulong itemVersion, string srcCacheUniqueID, int redoCount)
        {
            try
            {
                QueueObject queueObject = new QueueObject(cacheKey, operationSize, itemVersion, srcCacheUniqueID, redoCount);

                // The test is strictly greater-than, so one more item is still accepted at the
                // cap. For example, with a cap of 1000 and a Size of exactly 1000, the item is
                // enqueued and Size ends above 1000.
                if (_queue.Size > _queueSize)
                {
                    return EnqueuResult.Full;
                }

                lock (_syncMutex)
                {
                    _queue.Enqueue(cacheKey, queueObject);
                    // Wakes every thread blocked in WaitForItem so it can re-check Count.
                    System.Threading.Monitor.PulseAll(_syncMutex);
                }

                return EnqueuResult.Success;
            }
            finally
            {
                UpdatePerfStats();
            }
        }

        public object Dequeue(out ulong itemVersion, out string srcCacheUniqueID, out int redoCount)
        {
            try
            {
                QueueObject queueObject = _queue.Dequeue();

                itemVersion = queueObject.ItemVersion;
                srcCacheUniqueID = queueObject.SrcCacheUniqueID;
                redoCount = queueObject.RedoCount;

                return queueObject.Value;
            }
            finally
            {
                UpdatePerfStats();
            }
        }

        public void ClearInternal()
        {
            lock (_syncMutex)
            {
                _statusLatch.SetStatusBit(QueueStatus.FULL, QueueStatus.INITIALIZED);
                _queue.Clear();
                UpdatePerfStats();
            }
        }

        public void PulseQueue()
        {
            lock (_syncMutex)
            {
                System.Threading.Monitor.PulseAll(_syncMutex);
            }
        }

        /// <summary>
        /// The DISPOSING and Count checks run under the same lock that Enqueue pulses under. An
        /// item added after the check therefore cannot pulse before Wait releases the lock, so the
        /// wakeup is not lost. Returning says nothing about whether an item arrived, so callers
        /// must re-check Count or Dequeue.
        /// </summary>
        public void WaitForItem(int wait_timeout)
        {
            lock (_syncMutex)
            {
                if (_statusLatch.IsAnyBitsSet(QueueStatus.DISPOSING))
                {
                    return;
                }

                if (Count > 0)
                {
                    return;
                }

                try
                {
                    System.Threading.Monitor.Wait(_syncMutex, wait_timeout);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Pushes the current entry count and total Size to the counters. Enqueue, Dequeue and
        /// ClearInternal all call it.
        /// </summary>
        public void UpdatePerfStats()
        {
            if (_perfStatsColl != null)
            {
                _perfStatsColl.UpdateReplicatorVirtualQueueCountStats(Count);
                _perfStatsColl.UpdateReplicatorVirtualQueueSize(_queue.Size);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            _statusLatch.SetStatusBit(QueueStatus.DISPOSING,
                QueueStatus.FULL |
                QueueStatus.INITIALIZED);

            if (_perfStatsColl != null) _perfStatsColl.Dispose();

            lock (_syncMutex)
            {
                System.Threading.Monitor.PulseAll(_syncMutex);
            }
        }

        #endregion
    }
}
