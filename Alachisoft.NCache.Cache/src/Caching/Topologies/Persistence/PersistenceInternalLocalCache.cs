/*
 * Gives a single, non-bucketed local cache the same load-time rules as the bucketed persistence
 * cache, with one OpsDuringLoadHandler standing for the whole cache. While its state is
 * RequiresLoading or Loading, add, get, remove and contains consult the persistence store for keys
 * not yet touched, answer from the store when the result has IsCacheFull set, and then record the
 * key. Persistence-store inserts for recorded keys are skipped, so they cannot replace values
 * written during loading. Unlike the bucketed version, the state is read and written without a
 * lock, and replication operations are not exempted.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.DataPersistence.Util;

namespace Alachisoft.NCache.Caching.Topologies.Persistence
{
    internal class PersistenceInternalLocalCache : IndexedLocalCache
    {
        /// <summary>
        /// Holds the load state and the keys touched during loading for the entire cache.
        /// </summary>
        private IOpsDuringLoadHandler _opsDuringLoadHandler;

        /// <summary>
        /// Every store lookup passes this bucket id.
        /// </summary>
        private const int Bucket_ID = 0;
        public PersistenceInternalLocalCache(IDictionary cacheClasses, CacheBase parentCache, IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, ActiveQueryAnalyzer activeQueryAnalyzer)
            : base(cacheClasses, parentCache, properties, listener, context, activeQueryAnalyzer)
        {
            _opsDuringLoadHandler = new OpsDuringLoadHandler();
        }

        internal override CacheAddResult AddInternal(object key, CacheEntry cacheEntry, bool isUserOperation, OperationContext operationContext)
        {
            // During loading, a store entry with IsCacheFull set makes the add report KeyExists
            // without touching memory.
            if (IsDataLoadingFromStore())
            {
                var result = LoadItemFromPersistenceStore(key as string);
                if (result != null && result.IsCacheFull && result.CacheEntry != null) return CacheAddResult.KeyExists;
            }

            var r =  base.AddInternal(key, cacheEntry, isUserOperation, operationContext);
            //In case of bulk operation, the keys will be logged in bulk operation
            if (isUserOperation)
            {
                // Only successful user adds are recorded, so a later loader insert for the key is
                // skipped.
                if (r == CacheAddResult.Success || r == CacheAddResult.SuccessNearEviction)
                {
                    LogKeyIfLoadingData(key as string);
                }
            }

            return r;
        }

        internal override bool AddInternal(object key, ExpirationHint eh, OperationContext operationContext)
        {
            if (IsDataLoadingFromStore())
            {
                var result = LoadItemFromPersistenceStore(key as string);
                // Here any IsCacheFull result refuses the add, whether or not the store returned
                // an entry.
                if (result != null && result.IsCacheFull) return false;
            }
            
            var r = base.AddInternal(key, eh, operationContext);
            //In case of bulk operation, the keys will be logged in bulk operation
            if (r)
            {
                LogKeyIfLoadingData(key as string);
            }
            return r;
        }


        internal override CacheInsResult InsertInternal(object key, CacheEntry cacheEntry, bool isUserOperation,
            CacheEntry oldEntry, OperationContext operationContext, bool updateIndex)
        {
            CacheInsResult r = CacheInsResult.Success;
            
            // A persistence-store insert for a recorded key is dropped but still reports Success;
            // all other inserts reach the base cache.
            if (IsLoadOperationNotAllowed(key, operationContext)) r = CacheInsResult.Success;
            else
            {
                r = base.InsertInternal(key, cacheEntry, isUserOperation,
                    oldEntry, operationContext, updateIndex);
            }

            //In case of bulk operation, the keys will be logged in bulk operation
            if (isUserOperation || IsPersistenceStoreOp(operationContext))
            {
                if (r == CacheInsResult.Success || 
                    r == CacheInsResult.NeedsEviction || 
                    r == CacheInsResult.SuccessOverwrite ||
                    r == CacheInsResult.SuccessNearEviction)
                {
                    LogKeyIfLoadingData(key as string);
                }
            }
            return r;
        }


        internal override CacheEntry RemoveInternal(object key, ItemRemoveReason removalReason, bool isUserOperation, 
            OperationContext operationContext, bool cloneEntry, bool needUserPayload)
        {
            LoadFromStoreResult loadFromStoreResult = null;

            // The store's copy is fetched before the base removal. The key is recorded afterwards
            // only when an entry comes back.
            if (IsDataLoadingFromStore())
            {
                loadFromStoreResult = LoadItemFromPersistenceStore(key as string);
            }

            var cacheEntry = base.RemoveInternal(key, removalReason, isUserOperation, operationContext, cloneEntry, needUserPayload);

            // When IsCacheFull is set, the store's entry, possibly null, replaces whatever the
            // base removal returned.
            if (loadFromStoreResult != null && loadFromStoreResult.IsCacheFull)
            {
                cacheEntry = loadFromStoreResult.CacheEntry;
            }

            if (isUserOperation && cacheEntry != null)
            {
                LogKeyIfLoadingData(key as string);
            }
            
            return cacheEntry;
        }

        internal override CacheEntry GetInternal(object key, bool isUserOperation, OperationContext operationContext, bool cloneEntry, bool needUserPayload)
        {
            // Reads flagged as persistence-store operations always get null, and no key is
            // recorded.
            if (IsPersistenceStoreOp(operationContext)) return null;
            
            if (IsDataLoadingFromStore())
            {
                var result = LoadItemFromPersistenceStore(key as string);
                if (result != null && result.IsCacheFull) return result.CacheEntry;
            }

            var retVal =  base.GetInternal(key, isUserOperation, operationContext, cloneEntry, needUserPayload);

            // User reads and operations accepted by IsPersistenceLoggedOperation record the key.
            if (isUserOperation || PersistenceStoreUtil.IsPersistenceLoggedOperation(operationContext))
            {
                LogKeyIfLoadingData(key as string);
            }

            return retVal;
        }

        internal override bool ContainsInternal(object key)
        {
            if (IsDataLoadingFromStore())
            {
                var result = LoadItemFromPersistenceStore(key as string);
                if (result != null && result.IsCacheFull) return result.CacheEntry != null;
            }
            
            var r = base.ContainsInternal(key);
            // Every contains call that reaches the base cache records the key, whatever its
            // result.
            LogKeyIfLoadingData(key as string);
            return r;
        }

        #region [INcachePersistence] methods 
        
        /// <summary>
        /// The bucket id is ignored, and the one shared state answers for every bucket.
        /// </summary>
        public override bool IsBucketLoaded(int bucketId)
        {
            return _opsDuringLoadHandler.DataLoadState == DataLoadState.Loaded;
        }

        /// <summary>
        /// Sets the shared state for any bucket id, without checking the current state.
        /// </summary>
        public override void SetBucketLoadStatus(int bucketId, DataLoadState dataLoadState)
        {
            _opsDuringLoadHandler.DataLoadState = dataLoadState;
        }
        #endregion

        /// <summary>
        /// Log Key (if loading) for loading or saving data.
        /// </summary>
        /// <param name="key">key</param>
        private void LogKeyIfLoadingData(string key)
        {
            // The state is read once, so both comparisons see the same value.
            var bucketLoadState = _opsDuringLoadHandler.DataLoadState;

            if (bucketLoadState == DataLoadState.Loading 
                || bucketLoadState == DataLoadState.RequiresLoading)
            {
                _opsDuringLoadHandler.AddKeyToOpsWhileLoading(key);
            }    
        }

        /// <summary>
        /// Both RequiresLoading and Loading count as loading, while Loaded and any other state do
        /// not.
        /// </summary>
        private bool IsDataLoadingFromStore()
        {
            var bucketLoadState = _opsDuringLoadHandler.DataLoadState;
            
            if (bucketLoadState == DataLoadState.Loading
                || bucketLoadState == DataLoadState.RequiresLoading)
            {
                return true;
            }
            return false;
        }

        private bool IsKeyPresentInOpsWhileLoading(object key)
        {
            return _opsDuringLoadHandler.IsOpReceivedWhileLoading(key as string);
        }

        /// <summary>
        /// Only persistence-store operations on keys that are already recorded are refused.
        /// </summary>
        private bool IsLoadOperationNotAllowed(object key, OperationContext operationContext)
        {
            if (IsPersistenceStoreOp(operationContext))
            { 
                return (_opsDuringLoadHandler.IsOpReceivedWhileLoading(key as string)); 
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
            // A null context, or one without the IsPersistenceOperation field, means a normal
            // operation.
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

        private LoadFromStoreResult LoadItemFromPersistenceStore(string key)
        {
            // A recorded key is never looked up in the store again. With no context or store the
            // result is null, and the caller uses the base cache.
            if (!IsKeyPresentInOpsWhileLoading(key) && _context != null && _context.DataPersistenceStore != null)
            {
                return _context.DataPersistenceStore.LoadCacheEntry(key, Bucket_ID);
            }

            return null;
        }
    }
}
