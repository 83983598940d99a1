/*
 * Keeps a bucketed local cache consistent with a persistence store while its buckets are still
 * being filled from that store. Each bucket's PersistenceBucketInfo carries a load state and a
 * list of keys touched during loading, and both are read and written under _bucketsInfoMutex.
 * While a bucket is RequiresLoading or Loading, add, get, remove and contains first ask the store
 * for the key, unless the key is already in that list, and answer from the store when the result
 * has IsCacheFull set. Afterwards they record the key. Inserts flagged as persistence-store
 * operations are then skipped for recorded keys, so the loader cannot replace a value a client
 * wrote or removed during the load.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Caching.Topologies.Local;
using System.Text;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Storage;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.DataPersistence.Util;

namespace Alachisoft.NCache.Caching.Topologies.Persistence
{
    //To Handle concurrent store and load operations
    internal class PersistenceHashedLocalCache : HashedLocalCache
    {
        public PersistenceHashedLocalCache(IDictionary cacheClasses, CacheBase parentCache, IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, bool logEntries, ActiveQueryAnalyzer activeQueryAnalyzer) : base(cacheClasses, parentCache, properties, listener, context, logEntries, activeQueryAnalyzer)
        {
            // Replaces the base bucket array with PersistenceBucketInfo slots, which the rest of
            // the class casts each entry to. It also hands the context's DataPersistenceStore to
            // the store, which must implement ISizeableIndexStore or this cast throws.
            _bucketsInfo = new PersistenceBucketInfo[MaxBuckets];
            ((ISizeableIndexStore)_cacheStore).ISizablePersistenceStore =_context.DataPersistenceStore;
        }

        /// <summary>
        /// InitializeBucketInfo in Persistence topology will add PersistenceBucketInfo in _bucketsInfo.
        /// </summary>
        /// <param name="bucket">bucket id</param>
        /// <returns>BucketInfo</returns>
        protected override BucketInfo InitializeBucketInfo(int bucket)
        {
            // The array is recreated here if it is null, and this check happens outside the lock.
            if (_bucketsInfo == null)
                _bucketsInfo = new PersistenceBucketInfo[MaxBuckets];

            lock (_bucketsInfoMutex)
            {
                // The slot is created only once under the lock, so concurrent callers share one
                // PersistenceBucketInfo. A C# lock is reentrant, which lets SetBucketLoadStatus
                // call this while it already holds _bucketsInfoMutex.
                if (_bucketsInfo[bucket] == null)
                {
                    _bucketsInfo[bucket] = new PersistenceBucketInfo(bucket);
                }

                return _bucketsInfo[bucket];
            }
        }

        #region [isUserOperation=false: No operation logging]

        internal override CacheAddResult AddInternal(object key, CacheEntry cacheEntry, bool isUserOperation, OperationContext operationContext)
        {
            int bucketId = GetBucketId(key as string);
      
            // While the bucket loads, the key is looked up in the store first. A store entry with
            // IsCacheFull set means the key already exists, so the add reports KeyExists and the
            // in-memory add is skipped.
            if (IsBucketDataLoading(bucketId))
            {
                var result = LoadItemFromPersistenceStore(bucketId, key as string);
                if (result != null && result.IsCacheFull && result.CacheEntry != null) return CacheAddResult.KeyExists;
            }
            
            var r =  base.AddInternal(key, cacheEntry, isUserOperation, operationContext);
            //In case of bulk operation, the keys will be logged in bulk operation
            if (isUserOperation)
            {
                // Only successful user adds are recorded, which marks the key as touched so a
                // later loader insert for it is skipped.
                if (r == CacheAddResult.Success || r == CacheAddResult.SuccessNearEviction)
                {
                    LogKeyIfBucketIsLoading(bucketId, key as string);
                }
            }

            return r;
        }

        internal override bool AddInternal(object key, ExpirationHint eh, OperationContext operationContext)
        {
            int bucketId = GetBucketId(key as string);
            
            if (IsBucketDataLoading(bucketId))
            {
                var result = LoadItemFromPersistenceStore(bucketId, key as string);
                // Unlike the entry overload, any IsCacheFull result refuses the add, even when the
                // store returned no entry.
                if (result != null && result.IsCacheFull) return false;
            }

            var r =  base.AddInternal(key, eh, operationContext);
            //In case of bulk operation, the keys will be logged in bulk operation
            if (r)
            {
                LogKeyIfBucketIsLoading(bucketId, key as string);
            }
            return r;
        }


        internal override CacheInsResult InsertInternal(object key, CacheEntry cacheEntry, bool isUserOperation,
            CacheEntry oldEntry, OperationContext operationContext, bool updateIndex)
        {
            int bucketId = GetBucketId(key as string);
            CacheInsResult r = CacheInsResult.Success;

            // A persistence-store insert for a key already recorded during loading is not applied
            // but still reports Success, so a client's newer write stays in place. Every other
            // insert goes to the base cache.
            if (IsLoadOperationNotAllowed(bucketId, key, operationContext)) r = CacheInsResult.Success;
            else
            {
                r = base.InsertInternal(key, cacheEntry, isUserOperation,
                    oldEntry, operationContext, updateIndex);
            }

            //In case of bulk operation, the keys will be logged in bulk operation
            if (isUserOperation || IsPersistenceStoreOp(operationContext))
            {
                // All four success results, NeedsEviction included, record the key; failed inserts
                // leave the list unchanged.
                if (r == CacheInsResult.Success || 
                    r == CacheInsResult.NeedsEviction || 
                    r == CacheInsResult.SuccessOverwrite ||
                    r == CacheInsResult.SuccessNearEviction )
                {
                    LogKeyIfBucketIsLoading(bucketId, key as string);
                }
            }
            
            return r;
        }


        internal override CacheEntry RemoveInternal(object key, ItemRemoveReason removalReason, bool isUserOperation,
            OperationContext operationContext, bool cloneEntry, bool needUserPayload)
        {
            int bucketId = GetBucketId(key as string);

            LoadFromStoreResult loadFromStoreResult = null;
            // While loading, the key's stored copy is fetched before the in-memory removal runs.
            if (IsBucketDataLoading(bucketId))
            {
                loadFromStoreResult = LoadItemFromPersistenceStore(bucketId, key as string);
            }

            var cacheEntry = base.RemoveInternal(key, removalReason, isUserOperation, operationContext,
                cloneEntry, needUserPayload);

            // The base removal still runs, but when IsCacheFull is set the returned entry is the
            // store's, which may be null. For example, a key held only in the store comes back
            // from here even though memory had nothing to remove.
            if (loadFromStoreResult != null && loadFromStoreResult.IsCacheFull)
            {
                cacheEntry = loadFromStoreResult.CacheEntry;
            }

            // Only removals that produced an entry record the key.
            if (isUserOperation && cacheEntry != null)
            {
                LogKeyIfBucketIsLoading(bucketId, key as string);
            }

            return cacheEntry;
        }

        internal override CacheEntry GetInternal(object key, bool isUserOperation, OperationContext operationContext, bool cloneEntry, bool needUserPayload)
        {
            int bucketId = GetBucketId(key as string);

            // Any read flagged as a persistence-store operation returns null before any store
            // lookup or key recording.
            if (IsPersistenceStoreOp(operationContext))
            {
                return null;
            }

            if (IsBucketDataLoading(bucketId))
            {
                var result = LoadItemFromPersistenceStore(bucketId, key as string);
                // When IsCacheFull is set, the store's entry, possibly null, is returned directly
                // and the key is not recorded.
                if (result != null && result.IsCacheFull) return result.CacheEntry;
            }

            var retVal = base.GetInternal(key, isUserOperation, operationContext, cloneEntry, needUserPayload);

            // Besides user reads, operations accepted by
            // PersistenceStoreUtil.IsPersistenceLoggedOperation also record the key.
            if (isUserOperation || PersistenceStoreUtil.IsPersistenceLoggedOperation(operationContext))
            {
                LogKeyIfBucketIsLoading(bucketId, key as string);
            }

            return retVal;
        }

        internal override bool ContainsInternal(object key)
        {
            int bucketId = GetBucketId(key as string);
            if (IsBucketDataLoading(bucketId))
            {
                var result = LoadItemFromPersistenceStore(bucketId, key as string);
                // The answer comes from the store result and is true only when that result carried
                // an entry.
                if (result != null && result.IsCacheFull) return result.CacheEntry != null;
            }

            var r =  base.ContainsInternal(key);
            // Every contains call that reaches the base cache records the key, whatever its result
            // and whether or not a user made it.
            LogKeyIfBucketIsLoading(bucketId, key as string);
            return r;
        }

        #endregion

        #region [INcachePersistence specific methods]

        public override bool IsBucketLoaded(int bucketId)
        {
            lock (_bucketsInfoMutex)
            {
                // A null array, or a bucket with no info yet, counts as not loaded.
                if (_bucketsInfo != null && _bucketsInfo[bucketId] != null)
                {
                    var bucketInfo = _bucketsInfo[bucketId] as PersistenceBucketInfo;
                    if (bucketInfo != null)
                        return bucketInfo.OpsDuringLoadHandler.DataLoadState == DataLoadState.Loaded;
                }
            }

            return false;
        }

        public override void SetBucketLoadStatus(int bucketId, DataLoadState dataLoadState)
        {
            lock (_bucketsInfoMutex)
            {
                // A bucket that holds no key yet gets its info here, so the keys written while it loads are logged.
                var bucketInfo = InitializeBucketInfo(bucketId) as PersistenceBucketInfo;
                if (bucketInfo != null)
                {
                    // Setting a state the bucket already has is a no-op.
                    if (bucketInfo.OpsDuringLoadHandler.DataLoadState == dataLoadState) return;
                    bucketInfo.OpsDuringLoadHandler.DataLoadState = dataLoadState;
                }
            }
        }

        #endregion

        /// <summary>
        /// Log Key (if loading) for loading or saving data.
        /// </summary>
        /// <param name="bucketId">Key locales to this bucket.</param>
        /// <param name="key">key</param>
        private void LogKeyIfBucketIsLoading(int bucketId, string key)
        {
            // Keys are recorded only for buckets that already have info and are RequiresLoading or
            // Loading. Once a bucket is Loaded, nothing more is added to its list.
            lock (_bucketsInfoMutex)
            {
                if (_bucketsInfo != null && _bucketsInfo[bucketId] != null)
                {
                    var bucketInfo = _bucketsInfo[bucketId] as PersistenceBucketInfo;
                    if (bucketInfo.OpsDuringLoadHandler.DataLoadState == DataLoadState.Loading ||
                        bucketInfo.OpsDuringLoadHandler.DataLoadState == DataLoadState.RequiresLoading)
                    {
                        bucketInfo.OpsDuringLoadHandler.AddKeyToOpsWhileLoading(key);
                    }
                }
            }
        }

        private bool IsBucketDataLoading(int bucketId)
        {
            // Replication operations never trigger store lookups, whatever the bucket's state.
            if (OperationContext.IsReplicationOperation) return false;
            
            lock (_bucketsInfoMutex)
            {
                if (_bucketsInfo != null && _bucketsInfo[bucketId] != null)
                {
                    var bucketInfo = _bucketsInfo[bucketId] as PersistenceBucketInfo;
                    return (bucketInfo.OpsDuringLoadHandler.DataLoadState == DataLoadState.RequiresLoading ||
                            bucketInfo.OpsDuringLoadHandler.DataLoadState == DataLoadState.Loading);
                }
            }

            return false;
        }

        /// <summary>
        /// Reports whether the key is already in the bucket's list of keys touched during loading,
        /// and false when the bucket has no info.
        /// </summary>
        private bool IsKeyPresentInOpsWhileLoading(int bucketId, object key)
        {
            lock (_bucketsInfoMutex)
            {
                if (_bucketsInfo != null && _bucketsInfo[bucketId] != null)
                {
                    return (_bucketsInfo[bucketId] as PersistenceBucketInfo).OpsDuringLoadHandler.IsOpReceivedWhileLoading(key as string);
                }
            }

            return false;
        }

        /// <summary>
        /// Only persistence-store operations can be refused, and only for keys already recorded in
        /// the bucket.
        /// </summary>
        private bool IsLoadOperationNotAllowed(int bucketId, object key, OperationContext operationContext)
        {
            if (IsPersistenceStoreOp(operationContext))
            {
                lock (_bucketsInfoMutex)
                {
                    if (_bucketsInfo != null && _bucketsInfo[bucketId] != null)
                    {
                        return (_bucketsInfo[bucketId] as PersistenceBucketInfo).OpsDuringLoadHandler.IsOpReceivedWhileLoading(key as string);
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Check for persistence store operation
        /// </summary>
        /// <param name="operationContext"></param>
        /// <returns></returns>
        private bool IsPersistenceStoreOp(OperationContext operationContext)
        {
            // The flag counts only when the context carries IsPersistenceOperation and its value
            // converts to true; a null context is treated as a normal operation.
            if (operationContext != null && operationContext.Contains(OperationContextFieldName.IsPersistenceOperation))
                return Convert.ToBoolean(operationContext.GetValueByField(OperationContextFieldName
                    .IsPersistenceOperation));
            return false;
        }

        /// <summary>
        /// Load entry from persistence store 
        /// </summary>
        /// <param name="key"></param>
        /// <returns> LoadFromStoreResult having cache entry</returns>

        private LoadFromStoreResult LoadItemFromPersistenceStore(int bucketId, string key)
        {
            // Once a key is recorded, the in-memory copy is authoritative and the store is not
            // consulted again. Without a context or store the result is also null, and callers
            // then fall through to the base cache.
            if (!IsKeyPresentInOpsWhileLoading(bucketId, key) && _context != null && _context.DataPersistenceStore != null)
            {
                return _context.DataPersistenceStore.LoadCacheEntry(key, bucketId);
            }

            return null;
        }

        /// <summary>
        /// Writes one CriticalInfo line listing each bucket that has info, with a suffix for
        /// Loading or RequiresLoading, followed by a count for each state.
        /// </summary>
        public override void LogLoadingStatusOfBuckets()
        {
            if (_bucketsInfo != null)
            {
                lock (_bucketsInfoMutex)
                {
                    var log = new StringBuilder();
                    int reqLoadingCount = 0;
                    int loadingCount = 0;
                    int loadedCount = 0;
                    // For example, bucket 3 Loaded and bucket 7 Loading give " 3 ,  7 :Loading , ]
                    // (Stats Loaded: 1 Loading: 1 RequiresLoading :0)". A state other than the
                    // three named ones adds only the bucket id and is not counted.
                    for (int bucketId = 0; bucketId < MaxBuckets; bucketId++)
                    {
                        var bucketInfo = _bucketsInfo[bucketId] as PersistenceBucketInfo;

                        if (bucketInfo != null)
                        {
                            log.Append(" " + bucketId);
                            switch (bucketInfo.OpsDuringLoadHandler.DataLoadState)
                            {
                                case DataLoadState.Loaded:
                                    loadedCount++;
                                    break;
                                case DataLoadState.Loading:
                                    loadingCount++;
                                    log.Append(" :Loading");
                                    break;
                                case DataLoadState.RequiresLoading:
                                    reqLoadingCount++;
                                    log.Append(" :RequiresLoading");
                                    break;
                            }

                            log.Append(" , ");
                        }
                    }

                    log.Append("]")
                        .Append(" (Stats Loaded: ").Append(loadedCount)
                        .Append(" Loading: ").Append(loadingCount)
                        .Append(" RequiresLoading :").Append(reqLoadingCount)
                        .Append(")");
                    // Nothing is written when NCacheLog is null.
                    _context.NCacheLog?.CriticalInfo("BucketLoadStatus", log.ToString());
                }
            }
        }
    }
}
