using System.Collections;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// The cache as the persistence store sees it: where it reads the entries it writes out.
    /// </summary>
    internal interface IDataPersistenceObserver
    {
        CacheEntry GetCacheEntry(string key);

        /// <summary>True where this node sends its mirror the sync tokens of its persistence queues.</summary>
        bool IsResponsibleForQueueSync { get; }

        void EnqueueSyncToken(AggregateSyncToken syncToken);

        /// <summary>Puts an entry read from the store into the cache.</summary>
        CacheInsResultWithEntry OnCacheEntryLoaded(int bucketId, string key, CacheEntry entry);

        bool IsBucketLoaded(int bucketId);

        void SetBucketLoadStatus(int bucketId, DataLoadState dataLoadState);

        void OnBucketCompletelyLoaded(int bucketId);

        void OnAllBucketsDataLoaded();

        ArrayList GetFunctionalBuckets();

        /// <summary>The number of buckets the cache's keys fall into.</summary>
        int MaxBuckets { get; }

        /// <summary>Whether this member coordinates the cluster.</summary>
        bool IsCoordinator { get; }
    }
}
