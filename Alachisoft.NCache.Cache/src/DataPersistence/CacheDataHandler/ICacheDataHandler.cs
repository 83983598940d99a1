/*
 * Declares the operations a persistence store backend offers a cache: storing, removing and
 * loading items one at a time, as a group or as a whole bucket, plus clearing, checking and
 * disposing a bucket. Every call except Initialize and RemoveSafeDeletedRows names a bucket id and
 * a PersistedDataType. Loaded values come back as strings keyed by cache key, and
 * GetBucketDataReader gives a bucket's data as a reader instead of as one dictionary.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Cache.DataPersistence.Statistics;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.Runtime.DataPersistence;

namespace Alachisoft.NCache.DataPersistence.CacheDataHandler
{
    /// <summary>
    /// Stores and reads a cache's items, bucket by bucket, in one persistence store.
    /// </summary>
    internal interface ICacheDataHandler
    {
        void Initialize(string cacheName, PersistenceConfiguration persistenceConfig, IPersistenceStatisticsCounter persistenceStatsCounter, ILogger logger);
        void StoreCacheItem(int bucketId, string key, StorageEntryInfo entryInfo, PersistedDataType entryType);
        void StoreCacheItems(int bucketId, IDictionary<string, StorageEntryInfo> keyValuePairs, PersistedDataType dataType);
        void RemoveCacheItem(int bucketId, string key, PersistedDataType entryType);
        void RemoveCacheItems(int bucketId, ICollection<string> keys, PersistedDataType entryType);
        KeyValuePair<string, string> LoadCacheItem(int bucketId, string key, PersistedDataType dataType);
        IDictionary<string, string> LoadCacheItems(int bucketId, ICollection<string> keys, PersistedDataType dataType);
        IDictionary<string, string> LoadBucketCacheItem(int bucketId, PersistedDataType dataType);
        IDataReader<string, string> GetBucketDataReader(int bucketId, PersistedDataType dataType);
        void Clear(int bucketId, PersistedDataType dataType);
        void RemoveSafeDeletedRows();
        bool IsDataPresent(int bucketId, PersistedDataType dataType);
        void Dispose(int bucketId, PersistedDataType dataType);
    }
}
