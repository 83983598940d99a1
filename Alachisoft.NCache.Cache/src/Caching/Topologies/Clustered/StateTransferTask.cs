using System;
using System.Collections;
using System.Threading;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.LoggedOperations;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Maintenance;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NGroups.Blocks;
using TimeoutException = Alachisoft.NCache.Runtime.Exceptions.TimeoutException;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Pulls the buckets this member now holds from the members that held them, one bucket at a
    /// time on a worker thread: the coordinator locks the bucket for this member, all members hear
    /// that it is under transfer, its items come over in chunks, then all members release it to
    /// this member and the old holder drops its copy. The messages are answered by the clustered
    /// cache's handlers (OpCodes LockBuckets, AnnounceStateTxfr, TxfrBucket, ReleaseBuckets,
    /// AckStateTxfr, SignalStateTxfrEnd).
    /// </summary>
    internal class StateTransferTask
    {
        protected ClusterCacheBase _parent;
        protected Address _localAddress;

        /// <summary>The member in maintenance this transfer was started for; null for a transfer after a join or leave.</summary>
        public MaintenanceInfo MaintenanceInfo { get; set; }

        public bool AcquiredForMaintenance => MaintenanceInfo != null;

        /// <summary>For the cache to leave maintenance when the member in it does not come back in time; maintenance here carries no timeout, so nothing raises it yet.</summary>
        public event Action TimeoutPassedEvent;

        /// <summary>One <see cref="BucketsPack"/> per member still to pull from; guarded by _stateTxfrMutex.</summary>
        protected ArrayList _filledBuckets = ArrayList.Synchronized(new ArrayList());
        protected object _stateTxfrMutex = new object();
        private object _updateIdMutex = new object();
        private int updateCount;

        protected Thread _worker;
        protected bool _isRunning;
        protected byte _trasferType = StateTxfrResponder.PARTITIAL_STATE_TXFR_REQ;
        protected int _bktTxfrRetryCount = 3;
        protected bool _encounteredCacheFullError;

        public StateTransferTask(ClusterCacheBase parent, Address localAdd)
        {
            _parent = parent;
            _localAddress = localAdd;
        }

        protected virtual string Name
        {
            get { return "StateTransferTask"; }
        }

        public bool IsRunning
        {
            get { lock (_stateTxfrMutex) return _isRunning; }
            set { lock (_stateTxfrMutex) _isRunning = value; }
        }

        /// <summary>The transfer was asked for to even out the data, not because members changed.</summary>
        public bool IsBalanceDataLoad { get; set; }

        /// <summary>A full cache stops the transfer with an error instead of leaving items out.</summary>
        public bool ThrowErrroOnCacheFull { get; set; }

        /// <summary>
        /// Queues the buckets of <paramref name="buckets"/> (HashMapBuckets) that this member is to hold
        /// but another still holds, and starts the worker if it is not running. A later call replaces
        /// what an earlier one queued.
        /// </summary>
        public void DoStateTransfer(ArrayList buckets, bool transferQueue)
        {
            int updateId;
            lock (_updateIdMutex)
                updateId = ++updateCount;
            ThreadPool.QueueUserWorkItem(StartStateTransfer, new object[] { buckets, updateId });
        }

        private void StartStateTransfer(object state)
        {
            try
            {
                object[] args = (object[])state;
                if (UpdateStateTransfer(args[0] as ArrayList, (int)args[1]))
                {
                    if (_parent.HasDisposed) return;
                    lock (_stateTxfrMutex)
                    {
                        if (!_isRunning) Start();
                    }
                }
            }
            catch (Exception e)
            {
                _parent.NCacheLog.Error(Name + ".StartStateTransfer", e.ToString());
            }
        }

        public void Start()
        {
            _worker = new Thread(Process);
            _worker.IsBackground = true;
            _worker.Name = Name;
            IsRunning = true;
            _worker.Start();
        }

        /// <summary>No bucket is taken after the one being taken now, which ends before this returns.</summary>
        public void Stop()
        {
            lock (_stateTxfrMutex) _filledBuckets.Clear();
            _worker?.Join();
            _worker = null;
        }

        private bool UpdateStateTransfer(ArrayList myBuckets, int updateId)
        {
            lock (_updateIdMutex)
            {
                if (updateId != updateCount) return false;
            }

            lock (_stateTxfrMutex)
            {
                _filledBuckets.Clear();
                if (myBuckets == null) return true;
                // The list is the one of a view installed before this runs: a bucket released here since then is not fetched again (its holder dropped it).
                DistributionManager distMgr = (_parent as PartitionedCommonBase)?.DistributionMgr;
                foreach (HashMapBucket bucket in myBuckets)
                {
                    if (!_localAddress.Equals(bucket.TempAddress) || _localAddress.Equals(bucket.PermanentAddress)) continue;
                    if (distMgr != null && distMgr.VerifyPermanentOwnership(bucket.BucketId, _localAddress)) continue;

                    BucketsPack pack = new BucketsPack(null, bucket.PermanentAddress);
                    int index = _filledBuckets.IndexOf(pack);
                    if (index != -1) pack = (BucketsPack)_filledBuckets[index];
                    else _filledBuckets.Add(pack);
                    if (!pack.BucketIds.Contains(bucket.BucketId)) pack.BucketIds.Add(bucket.BucketId);
                }
            }
            return true;
        }

        /// <summary>The first bucket still to pull and its holder, or end.</summary>
        public virtual BucketTxfrInfo GetBucketsForTxfr()
        {
            lock (_stateTxfrMutex)
            {
                while (_filledBuckets.Count > 0)
                {
                    BucketsPack pack = (BucketsPack)_filledBuckets[0];
                    if (pack.BucketIds.Count == 0)
                    {
                        _filledBuckets.RemoveAt(0);
                        continue;
                    }
                    return new BucketTxfrInfo(new ArrayList { pack.BucketIds[0] }, false, pack.Owner);
                }
                _isRunning = false;
                return new BucketTxfrInfo(true);
            }
        }

        protected virtual void Process()
        {
            Exception result = null;
            // This run's own list: a run started once this one is no longer running fills its own.
            ArrayList correspondingNodes = new ArrayList();
            try
            {
                _parent.NCacheLog.CriticalInfo(Name + ".Process", "State transfer has started.");
                while (true)
                {
                    BucketTxfrInfo info = GetBucketsForTxfr();
                    if (info.end) break;

                    if (!_parent.Cluster.Members.Contains(info.owner))
                    {
                        // The holder left: its buckets come to this member empty.
                        BucketsTransfered(info.owner, info.bucketIds);
                        continue;
                    }
                    if (!correspondingNodes.Contains(info.owner))
                        correspondingNodes.Add(info.owner);

                    TransferData(info.bucketIds, info.owner, false);
                }
            }
            catch (ThreadInterruptedException)
            {
                return;
            }
            catch (Exception e)
            {
                _parent.NCacheLog.Error(Name + ".Process", e.ToString());
                result = e;
            }
            finally
            {
                IsRunning = false;
            }

            foreach (Address node in correspondingNodes)
            {
                try
                {
                    _parent.Cluster.SendMessage(node, new Function((byte)ClusterCacheBase.OpCodes.SignalStateTxfrEnd, null), GroupRequest.GET_FIRST, Priority.Normal);
                }
                catch (Exception e)
                {
                    _parent.NCacheLog.Error(Name + ".Process", "signalling end of transfer to " + node + ": " + e.Message);
                }
            }
            FinalizeStateTransfer(result);
            _parent.NCacheLog.CriticalInfo(Name + ".Process", "State transfer has ended" + (result == null ? "." : " with " + result.Message));
        }

        /// <summary>Tells the cache the transfer has ended, so it serves all its buckets.</summary>
        protected virtual void FinalizeStateTransfer(object result)
        {
            _parent.EndStateTransfer(result);
        }

        /// <summary>Pulls the buckets from their holder once the coordinator has locked them for this member; returns the last chunk.</summary>
        protected virtual StateTxfrInfo TransferData(ArrayList bucketIds, Address owner, bool sparsedBuckets)
        {
            StateTxfrInfo info = null;
            Hashtable lockResult = AcquireLockOnBuckets(bucketIds);
            if (lockResult == null)
            {
                _parent.NCacheLog.Error(Name + ".TransferData", "lock acquisition failure for bucket " + bucketIds[0]);
                Thread.Sleep(1000);
                return null;
            }

            ArrayList ownerChanged = lockResult[BucketLockResult.OwnerChanged] as ArrayList;
            if (ownerChanged != null && ownerChanged.Count > 0)
                BucketsTransfered(owner, ownerChanged);

            ArrayList locked = lockResult[BucketLockResult.LockAcquired] as ArrayList;
            if (locked != null && locked.Count > 0)
            {
                AnnounceStateTransfer(locked);
                int txfrId = 1;
                info = TransferBuckets(locked, owner, sparsedBuckets, ref txfrId);
                ReleaseBuckets(locked);
                // The holder takes writes of the buckets until the release reaches it: they come in one more pull, before it drops its copy.
                if (info != null && _trasferType == StateTxfrResponder.PARTITIAL_STATE_TXFR_REQ)
                    TransferBuckets(locked, owner, sparsedBuckets, ref txfrId);
                BucketsTransfered(owner, locked);
                AcknowledgeStateTransferCompleted(owner, locked);
            }
            return info;
        }

        private StateTxfrInfo TransferBuckets(ArrayList buckets, Address owner, bool sparsedBuckets, ref int expectedTxfrId)
        {
            while (true)
            {
                StateTxfrInfo info = SafeTransferBucket(buckets, owner, sparsedBuckets, expectedTxfrId);
                if (info == null) return null;
                // Dropped once the holder answers: a replica whose holder left keeps its copy for the member that takes the buckets from it.
                if (expectedTxfrId == 1) PrepareBucketsForStateTxfr(buckets);
                AddDataToCache(info, false, buckets);
                ApplyOperationsOnPersistenceStore(info, (int)buckets[0]);
                expectedTxfrId++;
                if (info.transferCompleted) return info;
            }
        }

        /// <summary>One chunk from the holder; timeouts are retried, a holder that is gone gives null.</summary>
        protected virtual StateTxfrInfo SafeTransferBucket(ArrayList buckets, Address owner, bool sparsedBuckets, int expectedTxfrId)
        {
            int retry = _bktTxfrRetryCount;
            while (true)
            {
                try
                {
                    Function func = new Function((byte)ClusterCacheBase.OpCodes.TxfrBucket, new object[] { buckets, _trasferType, sparsedBuckets, expectedTxfrId, IsBalanceDataLoad }, true);
                    StateTxfrInfo info = _parent.Cluster.SendMessage(owner, func, GroupRequest.GET_FIRST, Priority.Normal) as StateTxfrInfo;
                    // A holder that has not installed the view giving this member the bucket answers that it went to
                    // another (no items); it is asked again while this member is still to take the bucket from it.
                    if (info == null || info.data != null || expectedTxfrId != 1 || !IsQueued((int)buckets[0], owner)) return info;
                    Thread.Sleep(100);
                }
                catch (SuspectedException)
                {
                    _parent.NCacheLog.Error(Name + ".SafeTransferBucket", owner + " is suspected during state transfer");
                    return null;
                }
                catch (TimeoutException)
                {
                    if (--retry <= 0) throw;
                }
            }
        }

        /// <summary>Adds the chunk's items to this member's store, or replays its logged operations.</summary>
        protected virtual void AddDataToCache(StateTxfrInfo info, bool addPersitenceContext, ArrayList buckets)
        {
            if (info == null || info.data == null) return;
            OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
            try
            {
                foreach (DictionaryEntry item in info.data)
                {
                    if (item.Value is InsertLoggedOperation inserted)
                        ApplyInsertLoggedOperation(inserted);
                    else if (item.Value is RemoveLoggedOperation removed)
                        ApplyRemoveLoggedOperation(removed);
                    else if (item.Value is CollectionLoggedOperation collection)
                        ApplyCollectionLoggedOperation(collection);
                    else if (item.Value is CacheEntry entry)
                        InsertEntry(item.Key, entry, context);
                }
            }
            catch (OperationFailedException) when (!ThrowErrroOnCacheFull)
            {
                OnCacheFull(buckets);
            }
        }

        protected virtual void ApplyInsertLoggedOperation(InsertLoggedOperation loggedOperation)
        {
            InsertEntry(loggedOperation.Key, loggedOperation.Entry, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));
        }

        protected virtual void ApplyRemoveLoggedOperation(RemoveLoggedOperation loggedOperation)
        {
            _parent.InternalCache.Remove(loggedOperation.Key, ItemRemoveReason.Removed, false, null, 0, LockAccessType.IGNORE_LOCK, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));
        }

        /// <summary>Runs a data type's logged change on this member, as the call of the member that made it would run.</summary>
        protected virtual void ApplyCollectionLoggedOperation(CollectionLoggedOperation loggedOperation)
        {
            ClusterCacheBase.OpCodes opCode;
            switch (loggedOperation.Operation)
            {
                case Collections.ClusterOperations.ListClusterOperation _: opCode = ClusterCacheBase.OpCodes.ListOperation; break;
                case Collections.ClusterOperations.DictionaryClusterOperation _: opCode = ClusterCacheBase.OpCodes.DictionaryOperation; break;
                case Collections.ClusterOperations.QueueClusterOperation _: opCode = ClusterCacheBase.OpCodes.QueueOperation; break;
                case Collections.ClusterOperations.HashSetClusterOperation _: opCode = ClusterCacheBase.OpCodes.HashSetOperation; break;
                case Collections.ClusterOperations.CounterClusterOperation _: opCode = ClusterCacheBase.OpCodes.CounterOperation; break;
                default: opCode = ClusterCacheBase.OpCodes.CollectionOperation; break;
            }
            _parent.HandleClusterMessage(_localAddress, new Function((byte)opCode, loggedOperation.Operation));
        }

        /// <summary>Queues, in this member's persistence store, the changes the holder made to the bucket; a cache that persists nothing has none.</summary>
        protected virtual void ApplyOperationsOnPersistenceStore(StateTxfrInfo info, int bucketId)
        {
        }

        protected void InsertEntry(object key, CacheEntry entry, OperationContext context)
        {
            CacheInsResultWithEntry result = _parent.InternalCache.Insert(key, entry, false, null, 0, LockAccessType.IGNORE_LOCK, context);
            if (result != null && result.Result == CacheInsResult.NeedsEviction)
                throw new OperationFailedException("The cache is full; " + key + " was not transferred.");
        }

        /// <summary>The store is full: the rest of the buckets' items are left out.</summary>
        protected virtual void OnCacheFull(ArrayList buckets)
        {
            _encounteredCacheFullError = true;
            _parent.NCacheLog.Error(Name + ".OnCacheFull", "cache is full during state transfer of bucket " + buckets[0]);
        }

        /// <summary>Drops whatever this member holds of the buckets before their items come.</summary>
        protected virtual void PrepareBucketsForStateTxfr(ArrayList buckets)
        {
            Local.HashedLocalCache store = _parent.InternalCache as Local.HashedLocalCache;
            if (store != null)
                foreach (int bucketId in buckets) store.RemoveBucketData(bucketId);
        }

        protected virtual Hashtable AcquireLockOnBuckets(ArrayList buckets)
        {
            Function func = new Function((byte)ClusterCacheBase.OpCodes.LockBuckets, new object[] { buckets, _localAddress }, false);
            return _parent.Cluster.SendMessage(_parent.Cluster.Coordinator, func, GroupRequest.GET_FIRST, Priority.Normal) as Hashtable;
        }

        protected virtual void AnnounceStateTransfer(ArrayList buckets)
        {
            _parent.Cluster.Broadcast(new Function((byte)ClusterCacheBase.OpCodes.AnnounceStateTxfr, buckets, false), GroupRequest.GET_ALL, false, Priority.Normal);
        }

        /// <summary>All members now find the buckets on this member.</summary>
        protected virtual void ReleaseBuckets(ArrayList bucketIds)
        {
            _parent.Cluster.Broadcast(new Function((byte)ClusterCacheBase.OpCodes.ReleaseBuckets, bucketIds, false), GroupRequest.GET_ALL, false, Priority.Normal);
        }

        /// <summary>The old holder may drop its copy of the buckets.</summary>
        protected virtual void AcknowledgeStateTransferCompleted(Address owner, ArrayList buckets)
        {
            if (owner == null || !_parent.Cluster.Members.Contains(owner)) return;
            _parent.Cluster.SendMessage(owner, new Function((byte)ClusterCacheBase.OpCodes.AckStateTxfr, buckets, true), GroupRequest.GET_FIRST, Priority.Normal);
        }

        /// <summary>Whether the bucket is still queued to be taken from the owner (a later view may give it to another).</summary>
        private bool IsQueued(int bucketId, Address owner)
        {
            lock (_stateTxfrMutex)
            {
                int index = _filledBuckets.IndexOf(new BucketsPack(null, owner));
                return index != -1 && ((BucketsPack)_filledBuckets[index]).BucketIds.Contains(bucketId);
            }
        }

        /// <summary>Takes the buckets off the queue of the member they came from.</summary>
        protected void BucketsTransfered(Address owner, ArrayList buckets)
        {
            lock (_stateTxfrMutex)
            {
                int index = _filledBuckets.IndexOf(new BucketsPack(null, owner));
                if (index == -1) return;
                BucketsPack pack = (BucketsPack)_filledBuckets[index];
                foreach (object bucketId in buckets) pack.BucketIds.Remove(bucketId);
                if (pack.BucketIds.Count == 0) _filledBuckets.RemoveAt(index);
            }
        }
    }
}
