/*
 * Keeps the pending cache item persistence operations for one bucket in a key-indexed queue
 * guarded by a single lock, and writes them to an ICacheDataHandler. ExecuteKeyBasedOperations
 * takes a snapshot of the queue and clears it under the lock, then stores upserts and removes
 * deletes in batches outside the lock. When operations are displaced on enqueue, persisted, or
 * trimmed by a sync token or an operation id, their sizes are subtracted through the queue-size
 * observer. AddQueueMark tags the newest queued operation, and ApplySyncToken later dequeues
 * everything up to the operation that carries a matching mark. Reads go straight to the data
 * handler and deserialize the stored values.
 */
using Alachisoft.NCache.Runtime;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.DataPersistence;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Collections.Generic;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.Common.Exceptions;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    internal class BucketKeyBasedOpsPersister : IBucketPersistenceOperationsHandler, IDisposable
    {
        private int _bucketId;


        /// <summary>
        /// Upper bound for one write batch in ExecuteKeyBasedOperations. The check there is opCount
        /// &gt; this value, so with a value of 100 a batch holds up to 101 operations.
        /// </summary>
        private int _persistenceBatchOpsCount =
            ServiceConfiguration.PersistenceBatchItemCount;

        private PersistenceConfiguration _configuration;

        /// <summary>
        /// Queue indexed by cache key, so operations can be looked up and removed by key
        /// (ContainsKey, Remove) as well as dequeued in order.
        /// </summary>
        private OptimizedQueue<string, CacheItemPersistenceOperation> _keyBasedOperations =
            new OptimizedQueue<string, CacheItemPersistenceOperation>();

        private ICacheDataHandler _cacheDataHandler = null;

        private IDataPersistenceObserver _persistenceObserver = null;

        private IPersistenceQueueSizeObserver _queueSizeObserver = null;

        /// <summary>
        /// Guards every access to _keyBasedOperations. Data handler calls are made outside it, so a
        /// slow store never blocks AddOperation.
        /// </summary>
        private Object _keyBasedOpLock = new object();
        private ILogger _logger = null;

        public BucketKeyBasedOpsPersister(int bucketId, PersistenceConfiguration persistenceConfiguration,
            ICacheDataHandler cacheDataHandler, IDataPersistenceObserver persistenceObserver,
            IPersistenceQueueSizeObserver queueSizeObserver, ILogger logger)
        {
            _bucketId = bucketId;
            _configuration = persistenceConfiguration;
            _cacheDataHandler = cacheDataHandler;
            _persistenceObserver = persistenceObserver;
            _queueSizeObserver = queueSizeObserver;
            _logger = logger;
        }

        public bool IsDataPresent => _cacheDataHandler.IsDataPresent(_bucketId, PersistedDataType.CacheData);

        public long PersistenceQueueCount
        {
            get
            {
                lock (_keyBasedOpLock)
                {
                    return _keyBasedOperations.Count;
                }
            }

        }

        /// <summary>
        /// Operations that are not CacheItemPersistenceOperation are ignored. When Enqueue returns
        /// false and hands back a displaced operation for the same key, only that operation's size
        /// is subtracted from the observer. This method never adds the new operation's size.
        /// </summary>
        public void AddOperation(AbstractPersistenceOperation operation)
        {
            CacheItemPersistenceOperation kbOperation = operation as CacheItemPersistenceOperation;
            if (kbOperation != null)
            {
                lock (_keyBasedOpLock)
                {
                    CacheItemPersistenceOperation removedOperation;
                    if (!_keyBasedOperations.Enqueue(kbOperation.Key, kbOperation, out removedOperation) &&
                        removedOperation != null)
                        _queueSizeObserver?.DecrementQueueSizeBy(removedOperation.Size);

                }
            }
        }

        public bool PersistData()
        {
            return ExecuteKeyBasedOperations();
        }

        public void ClearData()
        {
            _cacheDataHandler.Clear(_bucketId, PersistedDataType.CacheData);
        }

        public void RemoveSafeDeletedRows()
        {
            _cacheDataHandler.RemoveSafeDeletedRows();
        }

        public IDictionary<string, object> LoadBucketData()
        {
            // If the handler returned the same key twice, Dictionary.Add would throw here.
            IDictionary<string, object> loadedData = new Dictionary<string, object>();
            var loadedItems = _cacheDataHandler.LoadBucketCacheItem(_bucketId, PersistedDataType.CacheData);

            foreach (var loadedItem in loadedItems)
            {
                loadedData.Add(loadedItem.Key, PersistenceStoreSerializer.DeserializeData(loadedItem.Value));
            }

            return loadedData;
        }

        public IDataReader<string, object> GetBucketReader()
        {
            // Wraps the handler's raw reader in a BucketDataReader, so the caller reads through
            // that wrapper instead of the handler directly.
            return new BucketDataReader(_cacheDataHandler.GetBucketDataReader(_bucketId, PersistedDataType.CacheData));
        }

        public DictionaryEntry LoadCacheEntry(string key)
        {
            var loadedItem = _cacheDataHandler.LoadCacheItem(_bucketId, key, PersistedDataType.CacheData);

            return new DictionaryEntry(loadedItem.Key, PersistenceStoreSerializer.DeserializeData(loadedItem.Value));
        }

        /// <summary>
        /// Copies the queued operations and their keys in queue order under the lock, so the
        /// snapshot is consistent with concurrent AddOperation calls. The queue itself is left as
        /// it is.
        /// </summary>
        public ArrayList GetOperationsToBePersisted(bool removeOperationsInQueue, out System.Collections.ArrayList keysList)
        {
            ArrayList cacheItemPersistenceOperations = new ArrayList();
            keysList = new System.Collections.ArrayList();
            lock (_keyBasedOpLock)
            {
                if (_keyBasedOperations != null && _keyBasedOperations.Count > 0)
                {
                    foreach (var item in _keyBasedOperations)
                    {
                        cacheItemPersistenceOperations.Add(item);
                        keysList.Add(item.Key);
                    }
                }

                if (_logger.IsInfoEnabled)
                    _logger.Info("KeyBasedOps{State Transfer}",
                        $"{cacheItemPersistenceOperations.Count} operations were present in the queue for {_bucketId} that are to be transfered.");
            }

            return cacheItemPersistenceOperations;
        }

        /// <summary>
        /// Ties the mark to the most recently queued operation, so ApplySyncToken can later trim
        /// the queue up to that point. On an empty queue no mark is recorded.
        /// </summary>
        public void AddQueueMark(PersistenceQueueMark queueMark)
        {
            lock (_keyBasedOpLock)
            {
                if (_keyBasedOperations.Count > 0)
                {
                    CacheItemPersistenceOperation kop = _keyBasedOperations.GetLastQueuedItem();
                    if (kop != null)
                        kop.AssociatedQueueMark = queueMark;
                    if (_logger != null && _logger.IsInfoEnabled)
                        _logger?.Info("Key(AddQueueMark)", "Token associated with operation: " + kop.Key + ".Bucket: " + _bucketId);
                }
            }
        }

        /// <summary>
        /// Trims the queue up to a marked operation named by the token. The operation must have the
        /// same address and a mark id no greater than the token's. The scan keeps the last
        /// qualifying mark and stops early on an exact id match. Example: marks 3, 5 and 8 at the
        /// token's address and token id 6 select mark 5.
        /// </summary>
        public void ApplySyncToken(IPQueueSyncToken synchronizationToken)
        {
            long totalDequeueSize = 0;

            lock (_keyBasedOpLock)
            {
                if (_keyBasedOperations.Count == 0)
                {
                    return;
                }

                PersistenceQueueMark queueMark = null;

                foreach (var kbOP in _keyBasedOperations)
                {
                        if (kbOP.AssociatedQueueMark != null 
                            && synchronizationToken.QueueMark.Address.Equals(kbOP.AssociatedQueueMark.Address) 
                            && synchronizationToken.QueueMark.Id >= kbOP.AssociatedQueueMark.Id)
                        {
                            queueMark = kbOP.AssociatedQueueMark;
                            if(queueMark.Id == synchronizationToken.QueueMark.Id)
                                break;
                        }
                }

                // No qualifying mark means nothing in this queue is covered by the token, so the
                // queue stays unchanged.
                if (queueMark == null)
                    return;

                // Dequeues from the front through the marked operation, inclusive. Because that
                // operation was just found in the queue, the loop stops there rather than emptying
                // the queue.
                while (_keyBasedOperations.Count > 0)
                {
                    var kbOP = _keyBasedOperations.Dequeue();
                    totalDequeueSize += kbOP.Size;

                    if (kbOP.AssociatedQueueMark != null &&
                        queueMark.Equals(kbOP.AssociatedQueueMark)) break;
                }
                if (_logger != null && _logger.IsInfoEnabled)
                    _logger?.Info("ApplySyncToken",
                        $"Key Based operations removed, Periodic Sync Token, total keys in queue: {_keyBasedOperations.Count} for bucket: {_bucketId}");
            }

            // The removed size is reported after the lock is released, keeping observer work
            // outside the critical section.
            _queueSizeObserver?.DecrementQueueSizeBy(totalDequeueSize);
        }

        /// <summary>
        /// Removes every queued operation whose OperationId is at or below the given id, wherever
        /// it sits in the queue. Example: ids 4, 7 and 9 with lastSuccessfulOperation 7 remove 4
        /// and 7 and keep 9.
        /// </summary>
        public void RemoveOperationsUptoId(long lastSuccessfulOperation)
        {
            long totalDequeueSize = 0;
            lock (_keyBasedOpLock)
            {
                if (_keyBasedOperations.Count == 0)
                {
                    return;
                }
                IList<string> removedKeys = new List<string>();
                if (_logger.IsInfoEnabled)
                    _logger.Info("RemoveOperationsUptoId",
                        $"Total keys in queue: {_keyBasedOperations.Count} for bucket: {_bucketId}");
                // Keys are collected first and removed in a second loop, so the queue is not
                // modified while it is being enumerated.
                foreach (var op in _keyBasedOperations)
                {
                    if (op.OperationId <= lastSuccessfulOperation)
                    {
                        removedKeys.Add(op.Key);
                        totalDequeueSize += op.Size;
                    }
                }

                foreach (var removeKey in removedKeys)
                {
                   _keyBasedOperations.Remove(removeKey); 
                }

                _queueSizeObserver?.DecrementQueueSizeBy(totalDequeueSize);
                if (_logger.IsInfoEnabled)
                    _logger.Info("RemoveOperationsUptoId",
                        $"Key Based operations removed upto id: {lastSuccessfulOperation}, total keys removed from queue: {removedKeys.Count}, total keys in queue: {_keyBasedOperations.Count} for bucket: {_bucketId}");
            }
        }

        /// <summary>
        /// Drops pending operations without reporting their sizes to the queue-size observer.
        /// </summary>
        public void ClearQueue()
        {
            lock (_keyBasedOpLock)
            {
                _keyBasedOperations?.Clear();
            }
        }

        public void DisposeConnection()
        {
            _cacheDataHandler.Dispose(_bucketId, PersistedDataType.CacheData);
        }

        /// <summary>
        /// Empties the queue under the lock, then makes the same handler Dispose call as
        /// DisposeConnection for this bucket's cache data.
        /// </summary>
        public void Dispose()
        {
            lock (_keyBasedOpLock)
            {
                _keyBasedOperations.Clear();
            }

            _cacheDataHandler.Dispose(_bucketId, PersistedDataType.CacheData);
        }

        /// <summary>
        /// Returns true when there were queued operations and all of them were written, and false
        /// when the queue was empty. A failure puts the unwritten operations back and rethrows.
        /// </summary>
        private bool ExecuteKeyBasedOperations()
        {
            ClusteredList<CacheItemPersistenceOperation> keyBasedOperations = null;
            try
            {
                if (_logger.IsInfoEnabled)
                    _logger.Info("KeyBasedOpsPersister",
                        $"Number of keys: {_keyBasedOperations.Count} in queue for bucket: {_bucketId}");
                keyBasedOperations = new ClusteredList<CacheItemPersistenceOperation>();
                // The snapshot is taken and the queue cleared in one locked step. Operations added
                // during the writes below land in the fresh queue and wait for the next call.
                lock (_keyBasedOpLock)
                {
                    foreach (var item in _keyBasedOperations)
                    {
                        keyBasedOperations.Add(item);
                    }

                    _keyBasedOperations.Clear();
                }

                if (keyBasedOperations != null && keyBasedOperations.Count > 0)
                {
                    Dictionary<string, StorageEntryInfo> upsertOperations =
                        new Dictionary<string, StorageEntryInfo>();
                    List<string> removeOperations = new List<string>();
                    long dequeuedTotalSize = 0;
                    // Each pass takes a batch from the front of the snapshot. Deletes become key
                    // removals, and other operation types become entries built from the item's
                    // current state through the persistence observer.
                    while (keyBasedOperations.Count > 0)
                    {
                        int opCount = 0;
                        foreach (CacheItemPersistenceOperation cacheOption in keyBasedOperations)
                        {
                            if (opCount > _persistenceBatchOpsCount)
                                break;
                            opCount++;
                            // A size is counted even when the entry is later skipped, so the
                            // observer still drops it from the queue size.
                            dequeuedTotalSize += cacheOption.Size;
                            if (cacheOption.OperationType == CacheItemOpType.Delete)
                            {
                                removeOperations.Add(cacheOption.Key);
                            }
                            else
                            {
                                try
                                {
                                    StorageEntryInfo info =
                                        PersistenceStoreUtil.CreatePersistenceStoreCacheEntry(cacheOption.Key,
                                            cacheOption.OperationType, _persistenceObserver);
                                    upsertOperations.Add(cacheOption.Key, info);
                                }
                                catch (EntryNotFoundException)
                                {
                                }
                            }
                        }

                        // Upserts are written before removals. The batch leaves the snapshot only
                        // after both calls and the size report succeed, so a failure here leaves
                        // it in the list for the catch block to requeue.
                        _cacheDataHandler.StoreCacheItems(_bucketId, upsertOperations, PersistedDataType.CacheData);
                        _cacheDataHandler.RemoveCacheItems(_bucketId, removeOperations, PersistedDataType.CacheData);
                        _queueSizeObserver?.DecrementQueueSizeBy(dequeuedTotalSize);
                        dequeuedTotalSize = 0;
                        upsertOperations.Clear();
                        removeOperations.Clear();
                        // Removes exactly the operations handled in this pass, so the next pass
                        // starts at the first unprocessed one.
                        keyBasedOperations.RemoveRange(0, opCount);
                    }

                    if (_logger.IsInfoEnabled)
                        _logger.Info("PersistKeyBasedOps", $"{upsertOperations.Count + removeOperations.Count} operations persisted successfully.");

                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                // Puts the unwritten operations, including the failed batch, back into the queue.
                // A key that already has a newer operation queued since the snapshot is skipped so
                // the newer operation is not replaced. Sizes are not re-added because they were
                // never subtracted for these operations.
                if (keyBasedOperations != null && keyBasedOperations.Count > 0)
                {
                    lock (_keyBasedOpLock)
                    {
                        foreach (CacheItemPersistenceOperation op in keyBasedOperations)
                        {
                            if (!_keyBasedOperations.ContainsKey(op.Key))
                                _keyBasedOperations.Enqueue(op.Key, op);
                        }

                        _logger.Info("KeyBasedOpsPersister",
                            $"Exception occured: reinserting key to original dictionary. Number of operations: {keyBasedOperations.Count}, Key based ops count: {_keyBasedOperations.Count} for bucket: {_bucketId}");
                    }
                }

                // Rethrows so the caller sees the failure; the requeued operations will be retried
                // on the next flush.
                throw;
            }
        }
    }
}
