/*
 * Queues data-structure persistence operations for one bucket and writes them to the store through
 * the cache data handler. Callers add operations, may attach a queue mark to the newest one, and
 * later call PersistData. PersistData drains the queue in batches, writing lock-type and
 * dictionary-type entries and reporting the drained sizes to the queue-size observer.
 * ApplySyncToken and RemoveOperationsUptoId trim operations from the front of the queue and reduce
 * the reported size by theirs. All access to the queue goes through one lock object, while loads
 * and readers go straight to the handler with the Dictionary data type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.DataPersistence.CacheDataHandler;
using Alachisoft.NCache.DataPersistence.Serialization;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.DataPersistence.Util;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    internal class BucketDataTypeOpsPersister : IBucketPersistenceOperationsHandler
    {
        private int _bucketId;
        private PersistenceConfiguration _configuration;
        private ICacheDataHandler _cacheDataHandler;
        private IDataPersistenceObserver _persistenceObserver;
        private IPersistenceQueueSizeObserver _persistenceQueueSizeObserver;

        private ILogger _logger;

        /// <summary>
        /// Guards _updateDataStructureOperations; every read or change of the list, including the
        /// snapshot taken by PersistData, takes this lock.
        /// </summary>
        private object _updateDataStructureOpLock = new object();
        /// <summary>
        /// Pending operations in arrival order. The front-trimming methods depend on this order,
        /// and a failed persist puts its unfinished operations back at the front.
        /// </summary>
        private ClusteredList<DSPersistenceOperationBase> _updateDataStructureOperations = new ClusteredList<DSPersistenceOperationBase>();

        /// <summary>
        /// Batch size read once at construction; the batching check in ExecuteUpdateDSOperations
        /// compares against it.
        /// </summary>
        private int _persistenceBatchOpsCount = ServiceConfiguration.PersistenceBatchItemCount;

        public BucketDataTypeOpsPersister(int bucketId, PersistenceConfiguration persistenceConfiguration, ICacheDataHandler cacheDataHandler, IDataPersistenceObserver persistenceObserver, IPersistenceQueueSizeObserver queueSizeObserver, ILogger logger)
        {
            _bucketId = bucketId;
            _configuration = persistenceConfiguration;
            _cacheDataHandler = cacheDataHandler;
            _persistenceObserver = persistenceObserver;
            _persistenceQueueSizeObserver = queueSizeObserver;
            _logger = logger;
        }

        /// <summary>
        /// Asks the handler only about Dictionary-type data for this bucket; the lock-type entries
        /// written while persisting are not checked here.
        /// </summary>
        public bool IsDataPresent => _cacheDataHandler.IsDataPresent(_bucketId, PersistedDataType.Dictionary);

        /// <summary>
        /// Counts queued operations, not their Size values; sizes are reported separately through
        /// the queue-size observer.
        /// </summary>
        public long PersistenceQueueCount
        {
            get
            {

                lock (_updateDataStructureOpLock)
                {
                    return _updateDataStructureOperations.Count;
                }
            }

        }

        /// <summary>
        /// Operations of any other type are dropped without error, so only
        /// DSPersistenceOperationBase instances ever reach the queue.
        /// </summary>
        public void AddOperation(AbstractPersistenceOperation operation)
        {
            if (operation is DSPersistenceOperationBase dsOperation)
            {
                lock (_updateDataStructureOpLock)
                {
                    _updateDataStructureOperations.Add(dsOperation);
                }
            }
        }


        /// <summary>
        /// Returns false when nothing was queued and true once every batch is written; a store
        /// failure is rethrown after the unwritten operations are requeued.
        /// </summary>
        public bool PersistData()
        {
            return ExecuteUpdateDSOperations();
        }

        public void RemoveSafeDeletedRows()
        {
            return;
        }

        public void ClearData()
        {
            _cacheDataHandler.Clear(_bucketId, PersistedDataType.Dictionary);
        }

        /// <summary>
        /// Deserializes every stored value up front, and Dictionary.Add throws ArgumentException if
        /// the handler yields the same key twice. GetBucketReader instead deserializes one value
        /// per step.
        /// </summary>
        public IDictionary<string, object> LoadBucketData()
        {
            var bucketData = new Dictionary<string, object>();
            var valuePairs = _cacheDataHandler.LoadBucketCacheItem(_bucketId, PersistedDataType.Dictionary);

            foreach (var kvp in valuePairs)
            {
                bucketData.Add(kvp.Key, PersistenceStoreSerializer.DeserializeData(kvp.Value));
            }

            return bucketData;
        }

        public IDataReader<string, object> GetBucketReader()
        {
            return new BucketDataReader(_cacheDataHandler.GetBucketDataReader(_bucketId,PersistedDataType.Dictionary));
        }

        public DictionaryEntry LoadCacheEntry(string key)
        {
            var kvPair = _cacheDataHandler.LoadCacheItem(_bucketId, key, PersistedDataType.Dictionary);
            return new DictionaryEntry(kvPair.Key, PersistenceStoreSerializer.DeserializeData(kvPair.Value));
        }

        /// <summary>
        /// Takes a snapshot without changing the queue. keysList holds each key once even when
        /// several operations share it, in HashSet enumeration order rather than queue order.
        /// </summary>
        public ArrayList GetOperationsToBePersisted(bool removeOperationsInQueue, out ArrayList keysList)
        {
            var queuedOperations = new ArrayList();
            keysList = new ArrayList();
            var keys = new HashSet<string>();
            lock (_updateDataStructureOpLock)
            {
                if (_updateDataStructureOperations != null && _updateDataStructureOperations.Count > 0)
                {
                    foreach (var operation in _updateDataStructureOperations)
                    {
                        queuedOperations.Add(operation);
                        keys.Add(operation.Key);
                    }
                }
                keysList.AddRange(keys.ToList());
            }
            return queuedOperations;
        }
        /// <summary>
        /// Tags the newest queued operation so a later sync token can find where the queue stood.
        /// With an empty queue the mark is dropped, and a second mark added before any new
        /// operation replaces the first.
        /// </summary>
        public void AddQueueMark(PersistenceQueueMark queueMark)
        {
            lock (_updateDataStructureOpLock)
            {
                if (_updateDataStructureOperations.Count > 0)
                {
                    var lastOperation = _updateDataStructureOperations.Last();

                    if (lastOperation != null)
                    {
                        lastOperation.AssociatedQueueMark = queueMark;
                    }
                }
            }
        }

        /// <summary>
        /// Drops operations from the front up to the last one whose mark has the token's address
        /// and an id not above the token's. Example: operations 2 and 4 carry marks with ids 5 and
        /// 7 on one address. Token id 7 matches the 2nd, then the 4th, where the exact id ends the
        /// scan, and four operations go. Token id 6 matches only the 2nd, the scan runs to the end,
        /// and two go.
        /// </summary>
        public void ApplySyncToken(IPQueueSyncToken synchronizationToken)
        {
            long removedQueueSize = 0;
            lock (_updateDataStructureOpLock)
            {
                if (_updateDataStructureOperations.Count == 0)
                {
                    return;
                }

                int insertedAt = 0;
                int itemsTillTokenObject = 0;
                long visitedQueueSize = 0;
                foreach (var operation in _updateDataStructureOperations)
                {
                    insertedAt++;
                    // Only the sizes up to the last match count toward the decrement.
                    visitedQueueSize += operation.Size;

                    // A mark with a different address never moves the cut point, even if its id is
                    // lower.
                    if (operation.AssociatedQueueMark != null && synchronizationToken.QueueMark.Address.Equals(operation.AssociatedQueueMark.Address) &&
                        synchronizationToken.QueueMark.Id >= operation.AssociatedQueueMark.Id)
                    {
                        itemsTillTokenObject = insertedAt;
                        removedQueueSize = visitedQueueSize;
                        if (operation.AssociatedQueueMark.Id == synchronizationToken.QueueMark.Id)
                        {
                            break;
                        }
                    }
                }

                if (itemsTillTokenObject > 0)
                {
                    _updateDataStructureOperations.RemoveRange(0, itemsTillTokenObject);
                }

                if (_logger.IsInfoEnabled)
                    _logger.Info("ApplySyncToken", $"DS operations removed, removed keys: {insertedAt}, total keys in queue: {_updateDataStructureOperations.Count}");
            }
            // Runs after the lock is released; the amount is zero when no mark matched.
            _persistenceQueueSizeObserver?.DecrementQueueSizeBy(removedQueueSize);
        }

        /// <summary>
        /// Removes the leading run of operations whose OperationId is at most the given id and
        /// stops at the first larger one, so a smaller id behind it stays queued. Example: ids 3,
        /// 4, 9, 5 with limit 6 remove 3 and 4 only.
        /// </summary>
        public void RemoveOperationsUptoId(long lastSuccessfulOperation)
        {
            long removedQueueSize = 0;
            lock (_updateDataStructureOpLock)
            {
                if (_updateDataStructureOperations.Count == 0)
                {
                    return;
                }

                int itemsTillLastOperation = 0;

                foreach (var operation in _updateDataStructureOperations)
                {
                    if (operation.OperationId > lastSuccessfulOperation)
                    {
                        break;
                    }
                    itemsTillLastOperation++;
                    removedQueueSize += operation.Size;
                }
                // A count of zero leaves the list unchanged when the first id already exceeds the
                // limit.
                _updateDataStructureOperations.RemoveRange(0, itemsTillLastOperation);
                _persistenceQueueSizeObserver?.DecrementQueueSizeBy(removedQueueSize);
                if (_logger.IsInfoEnabled)
                    _logger.Info("RemoveOperationsUptoId", $"DS operations removed upto id: {lastSuccessfulOperation}, total keys removed from queue: {itemsTillLastOperation}, total keys in queue: {_updateDataStructureOperations.Count}");

            }

        }

        public void ClearQueue()
        {
            lock (_updateDataStructureOpLock)
            {
                _updateDataStructureOperations?.Clear();
            }
        }

        public void DisposeConnection()
        {
            _cacheDataHandler.Dispose(_bucketId, PersistedDataType.Dictionary);
        }

        /// <summary>
        /// Unlike DisposeConnection, this also empties the queue, and it does so before the
        /// handler's resources for this bucket are released.
        /// </summary>
        public void Dispose()
        {
            lock (_updateDataStructureOpLock)
            {
                _updateDataStructureOperations?.Clear();
            }
            _cacheDataHandler.Dispose(_bucketId, PersistedDataType.Dictionary);
        }

        /// <summary>
        /// Moves the whole queue into a local snapshot and writes it in batches, dropping each
        /// batch from the snapshot only after its writes finish.
        /// </summary>
        private bool ExecuteUpdateDSOperations()
        {
            ClusteredList<DSPersistenceOperationBase> operationsToBeExecuted = null;
            try
            {
                lock (_updateDataStructureOpLock)
                {
                    // Copying and then clearing lets new operations queue up while this thread
                    // writes to the store.
                    operationsToBeExecuted = new ClusteredList<DSPersistenceOperationBase>(_updateDataStructureOperations);
                    _updateDataStructureOperations.Clear();
                }

                if (operationsToBeExecuted != null && operationsToBeExecuted.Count > 0)
                {
                    Dictionary<string, StorageEntryInfo> storageEnrties = new Dictionary<string, StorageEntryInfo>();
                    List<string> keysToRemove = new List<string>();

                    Dictionary<string, StorageEntryInfo> dictionaryStorageEnrties = new Dictionary<string, StorageEntryInfo>();
                    HashSet<string> dictionaryKeysToRemove = new HashSet<string>();

                    long totalRemovedQueueSize = 0;
                    while (operationsToBeExecuted.Count > 0)
                    {

                        int batchedOpsCount = 0;
                        foreach (var operation in operationsToBeExecuted)
                        {
                            // The check comes before the increment, so each pass takes up to one
                            // more than the configured count. With a batch count of 100, for
                            // example, up to 101 operations go in one pass.
                            if (batchedOpsCount > _persistenceBatchOpsCount)
                            {
                                break;
                            }
                            batchedOpsCount++;
                            totalRemovedQueueSize += operation.Size;

                            switch (operation.OperationType)
                            {
                                case DSPersistenceOperationType.Create:
                                    {
                                        try
                                        {


                                            // Create builds a lock-type entry from the key and the
                                            // observer. A later Create for the same key in the
                                            // batch overwrites the earlier entry.
                                            var storageEntry = PersistenceStoreUtil.CreatePersistenceStoreDataTypeEntry(operation.Key, _persistenceObserver);
                                            storageEnrties[operation.Key] = storageEntry;
                                            // A Create that follows a Remove of the same key in
                                            // one batch cancels that removal, so the key ends up
                                            // stored.
                                            keysToRemove.RemoveAll(k => k == operation.Key);
                                        }
                                        catch (EntryNotFoundException) { }
                                        break;
                                    }
                                case DSPersistenceOperationType.Remove:
                                    {
                                        // The key is queued for lock-type removal, and the
                                        // operation itself adds its dictionary-type entries or
                                        // removals.
                                        keysToRemove.Add(operation.Key);
                                        operation.PopulateResult(_cacheDataHandler, dictionaryStorageEnrties, dictionaryKeysToRemove);
                                        break;
                                    }
                                case DSPersistenceOperationType.Update:
                                    {
                                        operation.PopulateResult(_cacheDataHandler, dictionaryStorageEnrties, dictionaryKeysToRemove);
                                        break;
                                    }
                            }
                        }
                        // Stores run before removals for each data type, so a key created and then
                        // removed in one batch ends up removed. Lock-type writes come before
                        // dictionary-type writes.
                        StoreEntries(storageEnrties, PersistedDataType.Lock);
                        RemoveEntries(keysToRemove, PersistedDataType.Lock);

                        StoreEntries(dictionaryStorageEnrties, PersistedDataType.Dictionary);
                        RemoveEntries(dictionaryKeysToRemove, PersistedDataType.Dictionary);

                        // The observer is told once per batch, so if a later batch fails, the
                        // sizes of earlier batches stay deducted.
                        _persistenceQueueSizeObserver?.DecrementQueueSizeBy(totalRemovedQueueSize);
                        totalRemovedQueueSize = 0;

                        if (operationsToBeExecuted != null)
                        {
                            // Only after all four writes succeed is the batch dropped from the
                            // snapshot; on failure it stays and is requeued below.
                            operationsToBeExecuted.RemoveRange(0, batchedOpsCount);
                        }


                        // The collections are reused for the next batch, so they must be emptied
                        // or stale entries would be written again.
                        storageEnrties.Clear();
                        keysToRemove.Clear();
                        dictionaryStorageEnrties.Clear();
                        dictionaryKeysToRemove.Clear();

                    }

                    if (_logger.IsInfoEnabled)
                        _logger.Info("PersistDSOps", $"{storageEnrties.Count + keysToRemove.Count + dictionaryStorageEnrties.Count + dictionaryKeysToRemove.Count} operations persisted successfully.");
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Operations still in the snapshot, including the failed batch, go back in their
                // order ahead of anything queued meanwhile, and the exception still propagates.
                if (operationsToBeExecuted != null && operationsToBeExecuted.Count > 0)
                {
                    lock (_updateDataStructureOpLock)
                    {
                        _updateDataStructureOperations.InsertRange(0, operationsToBeExecuted);
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Skips the handler call for null or empty input; RemoveEntries does the same for
        /// removals.
        /// </summary>
        private void StoreEntries(IDictionary<string, StorageEntryInfo> storageEntries, PersistedDataType dataType)
        {
            if (storageEntries != null && storageEntries.Count > 0)
            {
                _cacheDataHandler.StoreCacheItems(_bucketId, storageEntries, dataType);
            }
        }

        private void RemoveEntries(ICollection<string> entriesToRemove, PersistedDataType dataType)
        {
            if (entriesToRemove != null && entriesToRemove.Count > 0)
            {
                _cacheDataHandler.RemoveCacheItems(_bucketId, entriesToRemove, dataType);
            }
        }
    }
}
