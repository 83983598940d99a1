/*
 * Backs a replication queue with a clustered cache. Each BridgeOperation is serialized into the
 * cache under its key, and a distributed dictionary records which replicator ids still need that
 * key and which version was stored. A subclass keeps the local key order through EnqueueInternal
 * and DequeueInternal. The coordinator enqueues directly, while other nodes mirror the queue from
 * cache add, update and remove events. Those nodes buffer events until the coordinator's state
 * arrives in GetQueueRsp, then replay them. Consumers call WaitForItem, Dequeue and then
 * RemoveOperationFromCache per replicator.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Bridging.Statistics;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.Bridging.Queues
{
    /// <summary>
    /// Subclasses own the local ordering of keys. QueueCount feeds WaitForItem, and
    /// GetStateTransferCopy and SetStateTranferCopy carry that ordering from the coordinator to
    /// other nodes.
    /// </summary>
    public abstract class Queue : IDisposable
    {
        #region	/                 --- Private members ---           /

        // sync mutex for QueueList
        object _distributedCacheKeys_mutex = new object();
        /// <summary>
        /// Monitor used only for signalling. Enqueue and Dispose pulse it, and WaitForItem waits on
        /// it.
        /// </summary>
        object _sync_mutex = new object();
        object _cacheCount_mutex = new object();

        protected StateTransferCorresponder _stateTransferCorresponder = null;
        /// <summary>
        /// Maps each operation key to the replicators that have not yet removed it and the cache
        /// version it was inserted with. Every read-modify-write on it takes
        /// _distributedCacheKeys_mutex.
        /// </summary>
        DistributedDictionaryWrapper<string, ReplicatorsKeyVersion> _distributedCacheKeys;
        protected Alachisoft.NCache.Caching.Cache _cacheStore = null;

        private ILogger _ncacheLog;
        protected IEnumerable<int> _replicators;
        /// <summary>
        /// BridgeOperations whose keys SynchronizeLocalQueueWithCache deletes from the cache. It is
        /// guarded by its SyncRoot, and Clear also empties it.
        /// </summary>
        private ArrayList _removeableItemList = new ArrayList();

        // add/remove handlers for internal callbacks
        private ItemAddedCallback _itemAddedCallback;
        private ItemRemovedCallback _itemRemovedCallback;
        private ItemUpdatedCallback _itemUpdatedCallback;
        private bool _isOptimizedItemVersionRequired;

        // Perf. stats collector
        protected StatsCounter _perfStatsColl;
        /// <summary> 
        /// Latch used for atomically changing the queue status.
        /// </summary>
        private readonly Latch _statusLatch = new Latch(QueueStatus.UNDER_STATE_TXFER);

        #endregion
        #region	/                 --- Abstract members ---           /

        internal abstract long QueueCount { get; }
        internal abstract string Name { get; }
        internal abstract bool EnqueueInternal(object cacheKey);
        internal abstract object DequeueInternal();
        internal abstract void ClearInternal();
        internal abstract object GetStateTransferCopy();
        internal abstract void SetStateTranferCopy(object StateTansferInfo);

        #endregion		

        #region		//    --- OPERATIONAL OVERRIDES---    

        /// <summary>
        /// Used by the cache event handlers and by the replay in HandleBridgeOperation. Exceptions
        /// from EnqueueInternal are logged rather than thrown, so neither caller is interrupted by
        /// one bad key.
        /// </summary>
        protected void AddToQueue(object key)
        {
            try
            {
                if (received)
                    NCacheLog.Error("AddToQueue", key.ToString());

                EnqueueInternal(key);
                UpdatePerfStats();
            }
            catch (Exception ex)
            {
                if (NCacheLog.IsErrorEnabled)
                    NCacheLog.Error("Linear Queue Update", key.ToString() + "\t" + ex.ToString());
            }
        }


        /// <summary>
        /// Hook consulted by SynchronizeLocalQueueWithCache before deleting a key from the cache.
        /// The base class allows every removal.
        /// </summary>
        protected virtual bool AllowRemoval(object cacheKey)
        {
            return true;
        }
        #endregion		

        #region	/                 --- CACHE EVENTS ---           /
        /// <summary>
        /// Cache change event handler
        /// </summary>
        void OnItemUpdated(object key, EventContext eventContext)
        {
            // The status check runs inside the pending list's lock, and HandleBridgeOperation
            // replays and clears UNDER_STATE_TXFER under that same lock. Each event is therefore
            // either buffered before the replay or applied directly after the status flips, never
            // lost in between.
            lock (_pendinOperations.SyncRoot)
            {
                if (_statusLatch.IsAnyBitsSet(QueueStatus.UNDER_STATE_TXFER))
                {
                    _pendinOperations.Add(new BridgeOperation(BridgeOpCodes.Enqueue, (string)key, default(DateTime)));
                    return;
                }
                AddToQueue(key);
            }
        }

        /// <summary>
        /// Adds are treated exactly like updates: the key is enqueued locally, or buffered as an
        /// Enqueue while state transfer is pending.
        /// </summary>
        void OnItemAdded(object key, EventContext eventContext)
        {
            lock (_pendinOperations.SyncRoot)
            {
                if (_statusLatch.IsAnyBitsSet(QueueStatus.UNDER_STATE_TXFER))
                {
                    _pendinOperations.Add(new BridgeOperation(BridgeOpCodes.Enqueue, (string)key, default(DateTime)));
                    return;
                }
                AddToQueue(key);
            }
        }

        void OnItemRemoved(object key, object value,
            ItemRemoveReason reason, BitSet Flag, EventContext eventContext)
        {
            try
            {
                lock (_pendinOperations.SyncRoot)
                {
                    if (_statusLatch.IsAnyBitsSet(QueueStatus.UNDER_STATE_TXFER))
                    {
                        // The key is recorded in the buffered Dequeue, but the replay also calls
                        // DequeueInternal without it and removes the current head.
                        _pendinOperations.Add(new BridgeOperation(BridgeOpCodes.Dequeue, (string)key, default(DateTime)));
                        return;
                    }
                    DequeueInternal(); // 'key' mut be _head
                }
            }
            catch (Exception ex)
            {
                if (NCacheLog != null)
                    NCacheLog.Error("Queue.OnItemRemoved", "Exception: " + ex.StackTrace);
            }
            finally
            {
                UpdatePerfStats();
            }
        }
        #endregion

        #region		//    --- INSERT AND REMOVE IN CACHE ---    

        /// <summary>
        /// Inserts an operation in cache with cache-key as key.
        /// </summary>
        /// <param name="operation">Operation to insert.</param>
        /// <param name="key">Cache key</param>
        /// <returns>
        /// True, if insert is successful.
        /// </returns>
        private CacheInsResult InsertOperationToCacheStore(object key, BridgeOperation operation, IEnumerable<int> replicatorsId, string srcCacheCompleteName)
        {
            // Stays Failure when there is no cache store or the key is null, because nothing is
            // attempted then.
            CacheInsResult allow_enqueue = CacheInsResult.Failure;


            if (_cacheStore != null && key != null)
            {
                try
                {
                    // NOTE: The following lock is required so that there are no two local
                    //		 operations inserting the same key. Such case can occur when two
                    //		 cleanup requests came and arte being processed in parallel.

                    lock (_distributedCacheKeys_mutex)
                    {
                        ReplicatorsKeyVersion replicatorKeyVersion;
                        // Re-enqueuing a tracked key replaces its replicator list instead of
                        // merging it. For example, [1,2] becomes [3] when the same key is inserted
                        // again for replicator 3.
                        if (_distributedCacheKeys.TryGetValue(key as string, out replicatorKeyVersion))
                        {
                            replicatorKeyVersion.Replicators.Clear();
                            replicatorKeyVersion.Replicators.AddRange(replicatorsId);
                        }
                        else
                        {
                            replicatorKeyVersion = new ReplicatorsKeyVersion();
                            replicatorKeyVersion.Replicators.AddRange(replicatorsId);
                        }

                        BridgeOperationData bridgeOperationData = new BridgeOperationData(operation, srcCacheCompleteName);

                        // The source cache name is serialized alongside the operation so
                        // FetchOperationFromCache can hand both back.
                        object serializedBridgeOperationData = CompactBinaryFormatter.ToByteBuffer(bridgeOperationData, null);

                        // Insert returns the new cache version. RemoveOperationFromCache later
                        // compares it against the caller's version.
                        replicatorKeyVersion.ItemVersion = _cacheStore.Insert(key, serializedBridgeOperationData);

                        // Written back after the change so the dictionary holds the new replicator
                        // list and version.
                        _distributedCacheKeys[key as string] = replicatorKeyVersion;
                    }

                    allow_enqueue = CacheInsResult.Success;
                }
                catch (OperationFailedException cacheException)
                {
                    // A full cache is recognised only by this exact message. It sets FULL and
                    // clears INITIALIZED, so Enqueue returns Full without touching the cache until
                    // Clear lowers FULL again.
                    if (cacheException.Message == "The cache is full and not enough items could be evicted.")
                    {
                        _statusLatch.SetStatusBit(QueueStatus.FULL,
                            QueueStatus.INITIALIZED);
                        allow_enqueue = CacheInsResult.NeedsEviction;

                    }
                    else
                    {
                        allow_enqueue = CacheInsResult.Failure;
                    }
                    if (NCacheLog != null && NCacheLog.IsInfoEnabled)
                        NCacheLog.Info("Queue.InsertOperationToCacheStore(1)", "Exception: " + cacheException.StackTrace);
                }
                finally
                {
                    // Counters are refreshed on success and on failure alike.
                    UpdatePerfStats();
                }
            }
            return allow_enqueue;
        }

        /// <summary>
        /// Returns the operation stored in cache against the cacheKey.
        /// </summary>
        /// <param name="cacheKey">cacheKey used to store operation.</param>
        /// <returns>
        /// Operation that was stored in cache against the cacheKey.
        /// </returns>
        public BridgeOperation FetchOperationFromCache(object cacheKey, ulong itemVersion)
        {
            BridgeOperation bridgeOperation = null;
            CacheEntry entry = null;
            try
            {
                if (_cacheStore != null)
                {
                    object lockId = "";
                    DateTime lockDate = default(DateTime);
                    // The caller's itemVersion is passed by ref and then compared with the entry's
                    // version below.
                    entry = _cacheStore.GetCacheEntry(cacheKey, null, null, ref lockId, ref lockDate, TimeSpan.Zero, LockAccessType.GET, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation), ref itemVersion);

                    if (entry != null)
                    {
                        // An entry whose version differs from the one the caller holds yields
                        // null. This happens when the key was re-inserted after the caller read
                        // it, so an older reference never returns the newer operation.
                        if (itemVersion != entry.Version)
                            // Version mismatch
                            return null;

                        // Reverses the serialization done in InsertOperationToCacheStore. The
                        // stored value is read back as a UserBinaryObject and deserialized into
                        // BridgeOperationData.
                        BridgeOperationData bridgeOperationData = CompactBinaryFormatter.FromByteBuffer((entry.Value as UserBinaryObject).GetFullObject(), null, null) as BridgeOperationData;

                        bridgeOperation = bridgeOperationData.Operation;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the method returns null, the same result as a missing
                // entry.
                NCacheLog.Error("FetchOperationFromCache", ex.ToString());
            }
            return bridgeOperation;
        }


        /// <summary>
        /// Fires a Remove request for the cache key.
        /// </summary>
        /// <param name="bridgeCacheKey"></param>
        public bool RemoveOperationFromCache(object bridgeCacheKey, int? replicatorId, ulong? itemVersion)
        {
            // True only when this call removed the last replicator and so deleted the cache entry.
            bool operationRemovedFromStateTransferQueue = false;
            try
            {
                if (_cacheStore != null && bridgeCacheKey != null)
                {
                    lock (_distributedCacheKeys_mutex)
                    {
                        TimesRemoveGotCalled++;
                        ReplicatorsKeyVersion replicatorKeyVersion;
                        if (_distributedCacheKeys.TryGetValue(bridgeCacheKey as string, out replicatorKeyVersion))
                        {
                            // With a version supplied and optimized versions required, the
                            // replicator is removed only if the version still matches. For
                            // example, an acknowledgement for version 5 does nothing once the key
                            // has been re-inserted as version 6.
                            if (itemVersion != null && IsOptimizedItemVersionRequired)
                            {
                                if (replicatorKeyVersion.ItemVersion == itemVersion && replicatorKeyVersion.Replicators.Contains(replicatorId.Value))
                                {
                                    replicatorKeyVersion.Replicators.Remove(replicatorId.Value);
                                }
                            }
                            else
                            {
                                // Without a version check, the replicator id is dropped whenever
                                // the key is tracked.
                                replicatorKeyVersion.Replicators.Remove(replicatorId.Value);
                                TimesRemoveFoundReplicator++;
                            }
                                

                            // When the list empties, the key leaves both the dictionary and the
                            // cache. For example, [1,2] minus 1 leaves [2] and is written back,
                            // and then minus 2 deletes the entry.
                            if (replicatorKeyVersion.Replicators.Count == 0)
                            {
                                _distributedCacheKeys.Remove(bridgeCacheKey as string);
                                _cacheStore.Remove(bridgeCacheKey, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));
                                operationRemovedFromStateTransferQueue = true;
                            }
                            else
                            {
                                _distributedCacheKeys[bridgeCacheKey as string] = replicatorKeyVersion;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NCacheLog.Error("Queue.RemoveOperationFromCache", "Error: " + ex.Message + "StackTrace:" + ex.StackTrace);
            }
            finally
            {
                UpdatePerfStats();
            }
            return operationRemovedFromStateTransferQueue;
        }


        /// <summary>
        /// Returns the operation stored in cache against the cacheKey.
        /// </summary>
        /// <param name="cacheKey">cacheKey used to store operation.</param>
        /// <returns>
        /// Operation that was stored in cache against the cacheKey.
        /// </returns>
        public ulong FetchOperationFromCache(object cacheKey, out BridgeOperation bridgeOperation, out string srcCacheCompleteName)
        {
            // Returns the entry's version, or 0 when the entry is missing or reading fails. In
            // those cases bridgeOperation stays null and srcCacheCompleteName stays empty.
            bridgeOperation = null;
            BridgeOperationData bridgeOperationData = null;
            ulong version = 0;
            CacheEntry entry = null;
            srcCacheCompleteName = string.Empty;
            try
            {
                object lockId = "";
                DateTime lockDate = default(DateTime);
                // The lookup starts with version 0, and the entry's own version is taken once it
                // is found.
                entry = _cacheStore.GetCacheEntry(cacheKey, null, null, ref lockId, ref lockDate, TimeSpan.Zero, LockAccessType.GET, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation), ref version);


                //entry not found against cacheKey - Max idle might have expired entry
                if (entry != null)
                {
                    version = entry.Version;
                    bridgeOperationData = CompactBinaryFormatter.FromByteBuffer((entry.Value as UserBinaryObject).GetFullObject(), null, null) as BridgeOperationData; 
                    bridgeOperation = bridgeOperationData.Operation;
                    srcCacheCompleteName = bridgeOperationData.SrcCacheCompleteName;
                }
            }
            catch (Exception ex)
            {
                NCacheLog.Error("FetchOperationFromCache", ex.ToString());
            }
            return version;
        }
        #endregion

        #region	/                 --- PUBLIC METHODS ---           /
        public string Status()
        {
            // Lists the set bits in a fixed order, for example "FULL ; INITIALIZED ; ". It returns
            // an empty string when no bit is set.
            string status = string.Empty;
            if (_statusLatch != null)
            {
                if (_statusLatch.IsAnyBitsSet(QueueStatus.DISPOSING))
                    status += "DISPOSING ; ";
                if (_statusLatch.IsAnyBitsSet(QueueStatus.FULL))
                    status += "FULL ; ";
                if (_statusLatch.IsAnyBitsSet(QueueStatus.INITIALIZED))
                    status += "INITIALIZED ; ";
                if (_statusLatch.IsAnyBitsSet(QueueStatus.UNDER_STATE_TXFER))
                    status += "UNDER_STATE_TXFER ; ";
            }
            return status;
        }

        /// <summary>
        /// Removes the event handlers for internal callbacks
        /// </summary>
        public void UnregisterNotifications()
        {
            // Detaches only handlers that the constructor attached, which happens on
            // non-coordinator nodes. Nulling them afterwards makes a second call do nothing.
            if (_itemAddedCallback != null)
            {
                _cacheStore.ItemAdded -= _itemAddedCallback;
            }
            if (_itemRemovedCallback != null)
            {
                _cacheStore.ItemRemoved -= _itemRemovedCallback;
            }
            if (_itemUpdatedCallback != null)
            {
                _cacheStore.ItemUpdated -= _itemUpdatedCallback;
            }

            _itemUpdatedCallback = null;
            _itemRemovedCallback = null;
            _itemAddedCallback = null;

        }

        /// <summary>
        /// Tells the cache to start State Transfer process
        /// </summary>
        public void StartStateTransferWithPeerNode()
        {
            // Sends GetQueue to the cluster. The coordinator answers with GetQueueRsp, which
            // HandleBridgeOperation applies on this node.
            if (_cacheStore != null)
                _cacheStore.SendNotification(InterBridgeOpCodes.GetQueue, new object());
        }

        /// <summary>
        /// Clears all replication keys related to the given replicator id
        /// </summary>
        /// <param name="replicatorId"></param>
        public void ClearReplicatorKeys(int replicatorId)
        {
            try
            {
                if (_cacheStore != null)
                {
                    // Drops the replicator from every tracked key. For example, clearing 1 from
                    // a:[1,2] and b:[1] writes a back as [2] and deletes b.
                    lock (_distributedCacheKeys_mutex)
                    {
                        List<object> cacheKeylist = new List<object>();
                        foreach (KeyValuePair<string, ReplicatorsKeyVersion> cacheKey in _distributedCacheKeys)
                        {
                            string str = cacheKey.Key;
                            ReplicatorsKeyVersion repliKeyVersion = cacheKey.Value;

                            repliKeyVersion.Replicators.Remove(replicatorId);
                            if (repliKeyVersion.Replicators.Count == 0)
                            {
                                cacheKeylist.Add(str);
                            }
                            else  // update the repliactorkeyversion if only one replicator is removed from the list 
                            {
                                _distributedCacheKeys[str] = repliKeyVersion;
                            }
                        }

                        // Keys are deleted only after enumeration, from both the cache and the
                        // dictionary.
                        foreach (object cacheKey in cacheKeylist)
                        {
                            _cacheStore.Remove(cacheKey, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));

                            _distributedCacheKeys.Remove(cacheKey as string);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (NCacheLog != null && NCacheLog.IsInfoEnabled)
                    NCacheLog.Info("Queue.ClearReplicationKeys", "Exception: " + ex.StackTrace);
            }
            finally
            {
                UpdatePerfStats();
            }
        }

        /// <summary>
        /// DISPOSING is checked before FULL, so a disposed queue reports Disposing even when it is
        /// also full.
        /// </summary>
        internal EnqueuResult Enqueue(BridgeOperation operation, IEnumerable<int> replicatorsId, string srcCacheCompleteName)
        {
            EnqueuResult insertResult = EnqueuResult.Success;
            
            if (_statusLatch.IsAnyBitsSet(QueueStatus.DISPOSING))
            {
                insertResult = EnqueuResult.Disposing;
                return insertResult;
            }

            if (_statusLatch.IsAnyBitsSet(QueueStatus.FULL))
            {
                insertResult = EnqueuResult.Full;
                return insertResult;
            }

            // Once set, this flag makes AddToQueue log every key it receives.
            received = true;

            try
            {
                // A null key, as for a null operation, skips the insert entirely and leaves the
                // result at Success.
                object key = GetKeyForOperation(operation);

                if (key != null)
                {
                    // The operation goes into the cache before its key enters the local queue. A
                    // consumer that dequeues the key can then find the operation.
                    CacheInsResult result = InsertOperationToCacheStore(key, operation, replicatorsId, srcCacheCompleteName);
                    // Insert OPERATION in actual Queue

                    switch (result)
                    {
                        case CacheInsResult.Success:
                            EnqueueInternal(key);

                            lock (_sync_mutex)
                            {
                                // Wakes threads blocked in WaitForItem.
                                System.Threading.Monitor.PulseAll(_sync_mutex);
                            }

                            if(_perfStatsColl != null) _perfStatsColl.IncrementOperationsRecievedPerSecStats();

                            break;
                        case CacheInsResult.NeedsEviction:
                            // A full cache is reported to the caller as a full queue.
                            insertResult = EnqueuResult.Full;
                            break;
                        case CacheInsResult.Failure:
                            insertResult = EnqueuResult.Failure;
                            break;
                    }
                }
            }
            catch (Exception x)
            {
                NCacheLog.Error(Name + ".Enqueue", x.ToString());
                // Any unexpected exception is logged and reported as Disposing.
                insertResult = EnqueuResult.Disposing;
            }
            return insertResult;
        }

        /// <summary>
        /// On old coordinator at time of election. Do not allow to add in queue. State will be transfered to queue from new coordinator.
        /// </summary>
        /// <param name="opCode"></param>
        /// <param name="data"></param>
        public void HandleBridgeOperation(InterBridgeOpCodes opCode, object data)
        {
            switch (opCode)
            {
                case InterBridgeOpCodes.GetQueue:
                    {
                        // Only the coordinator answers a GetQueue request, sending its state copy
                        // back to the cluster.
                        if (!_cacheStore.IsCoordinator)
                            return;

                        object transferInformation = GetStateTransferCopy();
                        _cacheStore.SendNotification(InterBridgeOpCodes.GetQueueRsp, transferInformation);
                    }
                    break;

                case InterBridgeOpCodes.GetQueueRsp:
                    {
                        // The coordinator ignores GetQueueRsp. Only nodes waiting for state apply
                        // it.
                        if (_cacheStore.IsCoordinator)
                            return;

                        // The coordinator's snapshot is applied first, so the buffered events land
                        // on top of it in arrival order. For example, pending [Enqueue a, Dequeue]
                        // adds a and then removes the head.
                        SetStateTranferCopy(data);

                        lock (_pendinOperations.SyncRoot)
                        {
                            try
                            {
                                //Receiving all operations added before receiving this call in this queue
                                for (int i = 0; i < _pendinOperations.Count; i++)
                                {
                                    // Each buffered operation has its own try, so one failure is
                                    // logged and the rest still replay.
                                    try // to dispatch each opeation individually (for better or), if multiple
                                    {
                                        BridgeOperation operation = _pendinOperations[i] as BridgeOperation;
                                        if (operation == null) continue;

                                        switch (operation.OpCode)
                                        {
                                            case BridgeOpCodes.Enqueue:
                                                AddToQueue(operation.Key);
                                                break;

                                            case BridgeOpCodes.Dequeue:
                                                DequeueInternal();
                                                UpdatePerfStats();
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        NCacheLog.CriticalInfo("Queue.HandleBridgeOperation(1)", "Error: " + ex.StackTrace);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                NCacheLog.CriticalInfo("Queue.HandleBridgeOperation(2)", "Error: " + ex.StackTrace);
                            }
                            finally
                            {
                                // The buffer is emptied and the queue moves from UNDER_STATE_TXFER
                                // to INITIALIZED even if replay failed. Later events then go
                                // straight to the local queue.
                                _pendinOperations.Clear();
                                _statusLatch.SetStatusBit(
                                QueueStatus.INITIALIZED,
                                QueueStatus.UNDER_STATE_TXFER);
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Clear the BridgeSendToQueue.
        /// </summary>
        internal void Clear()
        {
            // Empties the local queue, the removable list, the cache and the key dictionary in
            // that order. Exceptions are swallowed.
            try
            {
                ClearInternal();

                lock (_removeableItemList.SyncRoot)
                {
                    _removeableItemList.Clear();
                }

                // Remove All items inside Cache
                if (_cacheStore != null)
                    _cacheStore.Clear(new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));

                lock (_distributedCacheKeys_mutex)
                {
                    _distributedCacheKeys.Clear();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Always marks the queue INITIALIZED and lowers FULL, so Enqueue accepts
                // operations again after a clear.
                _statusLatch.SetStatusBit(
                    QueueStatus.INITIALIZED,
                    QueueStatus.FULL);

                UpdatePerfStats();
            }
        }

        /// <summary>
        /// Waits till an item is added to the queue
        /// </summary>
        internal void WaitForItem(int wait_timeout)
        {
            // The emptiness check and the wait share the lock that Enqueue pulses under, so a
            // concurrent enqueue cannot slip its pulse in before Wait.
            lock (_sync_mutex)
            {
                if (_statusLatch.IsAnyBitsSet(QueueStatus.DISPOSING))
                {
                    return;
                }

                if (QueueCount > 0)
                {
                    return;
                }

                try
                {
                    // Returns on a pulse or after the timeout without saying which. Callers must
                    // check for an item themselves.
                    System.Threading.Monitor.Wait(_sync_mutex, wait_timeout);
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Iterates over removeable item list and removes all items from cache
        /// </summary>
        internal void SynchronizeLocalQueueWithCache()
        {
            lock (_removeableItemList.SyncRoot)
            {
                object item = null;
                // RemoveAt(i) is followed by stepping i back, so the item that slides into slot i
                // is handled next and no entry is skipped.
                for (int i = 0; i < _removeableItemList.Count; i++)
                {
                    item = (_removeableItemList[i] as BridgeOperation).Key;
                    try
                    {
                        // The cache delete happens only when AllowRemoval agrees.
                        if (_cacheStore != null && AllowRemoval(item))
                        {
                            _cacheStore.Remove(item, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));
                        }
                    }
                    catch (System.Exception e)
                    {
                        if (NCacheLog.IsErrorEnabled)
                            NCacheLog.Error("Queue.SyncQueue", e.ToString());
                    }
                    // The entry leaves the list whether or not the cache delete ran or succeeded.
                    _removeableItemList.RemoveAt(i);
                    i--;
                }
                if (_removeableItemList.Count == 0) _removeableItemList.Clear();
            }

            UpdatePerfStats();
        }

        /// <summary>
        /// Dequeue operation from the sendQueue and remove from cache.
        /// </summary>
        /// <returns>Operation object</returns>
        internal BridgeOperation Dequeue(out object operationKey, out ulong itemVersion, out string srcCacheCompleteName)
        {
            BridgeOperation operation = null;

            object key = null;
            operationKey = null;
            itemVersion = 0;
            srcCacheCompleteName = string.Empty;
            try
            {
                // The key leaves the local queue before its operation is read. A missing cache
                // entry still returns the key in operationKey, with a null operation and version
                // 0.
                key = DequeueInternal();

                operationKey = key;

                if (key != null)
                {
                    itemVersion = FetchOperationFromCache(key, out operation, out srcCacheCompleteName);
                }
            }
            catch (Exception ex)
            {
                NCacheLog.Error("BridgeQueue.Dequeue()", ex.ToString());
            }
            return operation;
        }

        /// <summary>
        /// Subclasses may derive a different key. A null result makes Enqueue store nothing.
        /// </summary>
        internal virtual object GetKeyForOperation(BridgeOperation operation)
        {
            if (operation == null)
                return null;
            return operation.Key;
        }
        #endregion

        #region	/                 --- Utilities ---           /

        protected virtual void MarkItemStateTansfered(object itemKey)
        {
            // if everything is fine then we mark the item as state transferred.
            // Otherwise we delay the marking process till completion of current ongoing process.
            if (_stateTransferCorresponder != null && _stateTransferCorresponder.Status == StateTransferStatus.INPROGRESS)
                _stateTransferCorresponder.MarkItemStateTransfered(itemKey);
        }

        private Alachisoft.NCache.Common.Logger.ILogger NCacheLog
        {
            get { return _ncacheLog; }
        }

        /// <summary>
        /// Gets the handle to the latch which holds the queue status bits.
        /// </summary>
        public Latch StatusLatch
        {
            get { return _statusLatch; }
        }
        public IEnumerable<int> Replicators
        {
            get { return _replicators; }
            set { _replicators = value; }
        }

        /// <summary>
        /// When true, RemoveOperationFromCache matches versions before dropping a replicator. The
        /// base value comes from a field that nothing in this class assigns.
        /// </summary>
        internal virtual bool IsOptimizedItemVersionRequired
        {
            get { return _isOptimizedItemVersionRequired; }

        }

        internal Alachisoft.NCache.Caching.Cache CacheInstance
        {
            get { return _cacheStore; }
        }

        internal StatsCounter PerfStatsColl
        {
            get { return _perfStatsColl; }
        }

        /// <summary>
        /// Raw cache count, not reduced by one the way UpdatePerfStats reduces it.
        /// </summary>
        internal long CacheCount
        {
            get { return _cacheStore.Count; }
        }
        #endregion

        #region       /                 --- state transfer utilities ---       /

        /// <summary>
        /// Cache events buffered as BridgeOperations while UNDER_STATE_TXFER is set. It is guarded
        /// by its SyncRoot and replayed and cleared on GetQueueRsp.
        /// </summary>
        ArrayList _pendinOperations = new ArrayList();

        bool received = false;
        /// <summary>
        /// Incremented under _distributedCacheKeys_mutex in RemoveOperationFromCache, counting
        /// calls and unconditional replicator removals.
        /// </summary>
        public int TimesRemoveGotCalled = 0;
        public int TimesRemoveFoundReplicator = 0;

        #endregion

        #region	/                 --- INIT AND DISPOSE ---           /

        /// <summary>
        /// The latch starts as UNDER_STATE_TXFER. Only the coordinator leaves that state here,
        /// while other nodes stay in it until GetQueueRsp arrives.
        /// </summary>
        internal Queue( StateTransferCorresponder stateTxferCor, Alachisoft.NCache.Caching.Cache cacheStore, ILogger NCacheLog, string bridgeId, StatsCounter perfstatColl)
        {
            _stateTransferCorresponder = stateTxferCor;
            _cacheStore = cacheStore;
            _ncacheLog = NCacheLog;
            _perfStatsColl = perfstatColl;

            // Wraps a dictionary that lives in the cache itself, so another node becoming
            // coordinator can still read the key-to-replicator map.
            _distributedCacheKeys = new DistributedDictionaryWrapper<string, ReplicatorsKeyVersion>(_cacheStore);

            //If current instance is not coordinator then it will register
            //itself to receive cache modification events
            if (!_cacheStore.IsCoordinator)
            {
                // Non-coordinators learn about queue changes only through these events.
                // UnregisterNotifications detaches them.
                _itemUpdatedCallback = new ItemUpdatedCallback(OnItemUpdated);
                _itemRemovedCallback = new ItemRemovedCallback(OnItemRemoved);
                _itemAddedCallback = new ItemAddedCallback(OnItemAdded);

                _cacheStore.ItemUpdated += _itemUpdatedCallback;
                _cacheStore.ItemRemoved += _itemRemovedCallback;
                _cacheStore.ItemAdded += _itemAddedCallback;
            }
            //If current instance is coordinator then make sure that we have created dictionary somewhere in the cluster
            //if not then we create dictionary here, when a coordinator node leaves and another node becomes corrdinator
            //then the information should not get lost.
            else
            {
                _distributedCacheKeys.CreateDistributedDictionary();
                // Sets INITIALIZED and clears UNDER_STATE_TXFER, since the coordinator has no peer
                // to fetch state from.
                _statusLatch.SetStatusBit(QueueStatus.INITIALIZED, QueueStatus.UNDER_STATE_TXFER);
                
            }
        }

        internal DistributedDictionaryWrapper<string, ReplicatorsKeyVersion> GetDistributedCacheKeysHandle()
        {
            return this._distributedCacheKeys;
        }
        
        /// <summary>
        /// Deletes the key from the cache and the dictionary regardless of which replicators are
        /// still listed.
        /// </summary>
        internal void RemoveResidualOperationFromCache(object bridgeCacheKey)
        {
            _cacheStore.Remove(bridgeCacheKey, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));

            _distributedCacheKeys.Remove(bridgeCacheKey as string);
        }

        /// <summary>
        /// Disposes the queue and releases all resources.
        /// </summary>
        public void Dispose()
        {
            //Set the status bit that we are disposing off
            _statusLatch.SetStatusBit(QueueStatus.DISPOSING,
                QueueStatus.FULL | QueueStatus.INITIALIZED);
            // DISPOSING is raised before the pulse, so woken WaitForItem callers see it and
            // return, and Enqueue starts returning Disposing.
            if (_perfStatsColl != null)
                _perfStatsColl.Dispose();
            //Wake up worker thread locked on empty sendQueue. Worker thread will



            lock (_sync_mutex)
            {
                System.Threading.Monitor.PulseAll(_sync_mutex);
            }
            // see that dispose flag is down - causing him to return
        }

        #endregion

        #region     /                  ---  Perfmon ---        /
        /// <summary>
        /// Update Performance Counters representing current statistics of this bridge
        /// </summary>
        private void UpdatePerfStats()
        {
            // Called after nearly every cache or queue change, so the counters follow the cache
            // contents, not the local queue.
            if (_perfStatsColl != null && _cacheStore != null)
            {
                long count = _cacheStore.Count; // this includes sentinel node
                count--; // Remove the sentinel node from queue count stat
                _perfStatsColl.UpdateQueueCountStats(count);
                _perfStatsColl.UpdateBridgeSize(_cacheStore.Size);
                _perfStatsColl.UpdateBridgeCacheCount(count);
            }
        }

        #endregion

    }

    #region	/                 --- Queue Status ---           /

    /// <summary>
    /// Readonly class that contains values of status bit for the bridge queue.
    /// </summary>
    internal class QueueStatus
    {
        /// <summary>
        /// Single-bit flags that combine with |. For example, Dispose passes FULL | INITIALIZED,
        /// which is 6, to clear both at once.
        /// </summary>
        public const byte UNDER_STATE_TXFER = 1;
        public const byte INITIALIZED = 2;
        public const byte FULL = 4;
        public const byte DISPOSING = 8;
        /// <summary>
        /// Alternate names with the same values, so either spelling tests the same bit.
        /// </summary>
        public const byte UnderStateTransfer = UNDER_STATE_TXFER, Initialized = INITIALIZED, Full = FULL, Disposing = DISPOSING;
    }
    #endregion
}
