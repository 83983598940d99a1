using System.Collections;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// The cache as its persistence store sees it. A layer over another cache hands the calls to
    /// the cache beneath, where the entries and their load state live.
    /// </summary>
    public abstract partial class CacheBase : IDataPersistenceObserver
    {
        public virtual CacheEntry GetCacheEntry(string key)
        {
            return InternalCache != null ? InternalCache.GetCacheEntry(key) : null;
        }

        public virtual CacheInsResultWithEntry OnCacheEntryLoaded(int bucketId, string key, CacheEntry entry)
        {
            return InternalCache != null ? InternalCache.OnCacheEntryLoaded(bucketId, key, entry) : null;
        }

        CacheInsResultWithEntry IDataPersistenceObserver.OnCacheEntryLoaded(int bucketId, string key, CacheEntry entry)
        {
            return OnCacheEntryLoaded(bucketId, key, entry);
        }

        public virtual bool IsBucketLoaded(int bucketId)
        {
            return InternalCache != null && InternalCache.IsBucketLoaded(bucketId);
        }

        public virtual void SetBucketLoadStatus(int bucketId, DataLoadState dataLoadState)
        {
            InternalCache?.SetBucketLoadStatus(bucketId, dataLoadState);
        }

        public virtual void OnBucketCompletelyLoaded(int bucketId)
        {
            SetBucketLoadStatus(bucketId, DataLoadState.Loaded);
        }

        public virtual void OnAllBucketsDataLoaded()
        {
            _context.NCacheLog?.CriticalInfo("CacheBase.OnAllBucketsDataLoaded", "cache '" + Name + "' has loaded its data from the persistence store.");
        }

        /// <summary>Only a node whose queues a mirror follows sends sync tokens; a cache on one node has no mirror.</summary>
        public virtual bool IsResponsibleForQueueSync
        {
            get { return false; }
        }

        void IDataPersistenceObserver.EnqueueSyncToken(AggregateSyncToken syncToken)
        {
        }

        /// <summary>The buckets this node holds data of: a cache that is not partitioned keeps all in bucket 0.</summary>
        public virtual ICollection GetFunctionalBuckets()
        {
            return new ArrayList { 0 };
        }

        ArrayList IDataPersistenceObserver.GetFunctionalBuckets()
        {
            return new ArrayList(GetFunctionalBuckets());
        }

        /// <summary>Has the persistence store load the given buckets into the cache, in the background.</summary>
        public virtual void LoadPersistedBucketsData(ICollection buckets)
        {
            if (_context.DataPersistenceStore == null)
                return;

            foreach (int bucketId in buckets)
            {
                if (IsBucketLoaded(bucketId))
                    continue;
                // Until the load is done, reads of the bucket look in the store first.
                SetBucketLoadStatus(bucketId, DataLoadState.RequiresLoading);
                _context.DataPersistenceStore.LoadBucketData(bucketId);
            }
        }

        /// <summary>The buckets the cache's keys fall into: a cache that is not partitioned keeps all in bucket 0.</summary>
        public virtual int MaxBuckets
        {
            get { return 1; }
        }

        /// <summary>Whether this node coordinates the cache's cluster; a cache on one node does.</summary>
        public virtual bool IsCoordinator
        {
            get { return true; }
        }

        public virtual void LogLoadingStatusOfBuckets()
        {
        }
    }
}
