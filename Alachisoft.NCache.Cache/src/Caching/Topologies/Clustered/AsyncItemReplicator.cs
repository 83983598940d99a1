using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Threading;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Maintenance;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Sends the operations of a partition to its replica in the background: operations are queued
    /// by key (a later operation on a key replaces one not yet sent), and a worker hands them to the
    /// <see cref="IReplicationHandler"/> in batches as soon as they are queued. Keys whose indexes
    /// changed are sent as one UpdateIndex operation with each batch.
    /// </summary>
    internal partial class AsyncItemReplicator : IDisposable
    {
        private const int MaxBatchSize = 1000;

        /// <summary>The member in maintenance while this replicator serves it; null otherwise.</summary>
        public MaintenanceInfo MaintenanceInfo { get; set; }

        public bool AcquiredForMaintenance => MaintenanceInfo != null;

        private readonly CacheRuntimeContext _context;
        private readonly IReplicationHandler _handler;
        private readonly TimeSpan _interval;
        private readonly OrderedDictionary _queue = new OrderedDictionary();
        private readonly Hashtable _updateIndexKeys = new Hashtable();
        private readonly object _mutex = new object();
        private Thread _worker;
        private bool _stopped = true;
        private ulong _seqId;

        public AsyncItemReplicator(CacheRuntimeContext context, IReplicationHandler handler, TimeSpan interval)
        {
            _context = context;
            _handler = handler;
            _interval = interval;
        }

        /// <summary>Operations and index keys still to send.</summary>
        public long QueueCount
        {
            get { lock (_mutex) return _queue.Count + _updateIndexKeys.Count; }
        }

        public void Start()
        {
            lock (_mutex)
            {
                if (!_stopped) return;
                _stopped = false;
                _worker = new Thread(Run);
                _worker.IsBackground = true;
                _worker.Name = "AsyncItemReplicator";
                _worker.Start();
            }
        }

        /// <summary>Stops the worker; a graceful stop sends what is queued first.</summary>
        public void Stop(bool graceFullStop)
        {
            Thread worker;
            lock (_mutex)
            {
                _stopped = true;
                if (!graceFullStop)
                {
                    _queue.Clear();
                    _updateIndexKeys.Clear();
                }
                worker = _worker;
                _worker = null;
                Monitor.PulseAll(_mutex);
            }
            if (graceFullStop && worker != null) worker.Join();
        }

        public void EnqueueOperation(object key, ReplicationOperation operation)
        {
            bool woundUp;
            lock (_mutex)
            {
                if (key == null) key = Guid.NewGuid().ToString();
                _queue.Remove(key);
                _queue[key] = operation;
                Monitor.PulseAll(_mutex); // sent at once, not at the interval: until the replica has it, it is lost with this member
                woundUp = _stopped;
            }
            // Once wound up the worker may have sent its last batch: the caller sends it, before this member answers and leaves.
            if (woundUp) while (SendBatch()) { }
        }

        public void AddUpdateIndexKey(object key)
        {
            lock (_mutex) _updateIndexKeys[key] = null;
        }

        public void RemoveUpdateIndexKey(object key)
        {
            lock (_mutex) _updateIndexKeys.Remove(key);
        }

        /// <summary>Sends what is queued now, without waiting for the interval, and ends the worker.</summary>
        public void WindUpTask()
        {
            lock (_mutex)
            {
                _stopped = true;
                Monitor.PulseAll(_mutex);
            }
        }

        /// <summary>Waits up to <paramref name="interval"/> milliseconds for the worker to send what is queued and end.</summary>
        public void WaitForShutDown(long interval)
        {
            Thread worker;
            lock (_mutex) worker = _worker;
            if (worker != null) worker.Join(TimeSpan.FromMilliseconds(interval));
        }

        private void Run()
        {
            while (true)
            {
                bool stopping;
                lock (_mutex)
                {
                    if (!_stopped && _queue.Count == 0)
                        Monitor.Wait(_mutex, _interval);
                    stopping = _stopped;
                }
                try
                {
                    while (SendBatch()) { }
                }
                catch (ThreadInterruptedException)
                {
                    return;
                }
                catch (Exception e)
                {
                    _context.NCacheLog.Error("AsyncItemReplicator.Run", e.ToString());
                    // What was not sent goes again after the interval, or with the next change.
                    lock (_mutex) if (!_stopped) Monitor.Wait(_mutex, _interval);
                }
                if (stopping) return;
            }
        }

        /// <summary>Sends up to one batch; true when more is queued. The batch leaves the queue once the replica has it: one not sent goes again.</summary>
        [MethodImpl(MethodImplOptions.Synchronized)] // the worker's last batch and a caller's go one after the other, in the order they were queued
        private bool SendBatch()
        {
            if (!_handler.ShouldContinueReplication()) return false;

            ArrayList opCodes = new ArrayList(), info = new ArrayList(), userPayLoads = new ArrayList(), sizes = new ArrayList(), batch = new ArrayList();
            ulong seqId;
            lock (_mutex)
            {
                if (_queue.Count == 0 && _updateIndexKeys.Count == 0) return false;
                foreach (DictionaryEntry entry in _queue)
                {
                    if (opCodes.Count == MaxBatchSize) break;
                    ReplicationOperation operation = (ReplicationOperation)entry.Value;
                    batch.Add(entry);
                    opCodes.Add(operation.Data.Key);
                    info.Add(operation.Data.Value);
                    sizes.Add(operation.Size);
                    if (operation.UserPayLoad != null)
                        foreach (object payload in operation.UserPayLoad) userPayLoads.Add(payload);
                }
                if (_updateIndexKeys.Count > 0)
                {
                    object[] keys = new object[_updateIndexKeys.Count];
                    _updateIndexKeys.Keys.CopyTo(keys, 0);
                    foreach (object key in keys) batch.Add(new DictionaryEntry(key, null));
                    opCodes.Add((int)ClusterCacheBase.OpCodes.UpdateIndex);
                    info.Add(keys);
                    sizes.Add(0);
                }
                seqId = ++_seqId;
            }

            ClusterCacheBase cluster = _context.CacheImpl as ClusterCacheBase;
            _handler.ReplicateOperations(opCodes, info, userPayLoads, sizes, seqId, cluster != null && cluster.Cluster != null ? cluster.Cluster.LastViewID : 0);
            lock (_mutex)
            {
                // An operation queued meanwhile for a key of the batch replaced the one sent, and stays.
                foreach (DictionaryEntry entry in batch)
                    if (entry.Value == null) _updateIndexKeys.Remove(entry.Key);
                    else if (_queue[entry.Key] == entry.Value) _queue.Remove(entry.Key);
                return _queue.Count > 0;
            }
        }

        public void Dispose()
        {
            Stop(false);
        }
    }
}
