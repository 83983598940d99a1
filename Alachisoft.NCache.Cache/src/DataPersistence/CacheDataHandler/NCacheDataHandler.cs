/*
 * Routes each cache persistence operation for a bucket to one persistence provider and wraps most
 * reads and writes in statistics counters. Each bucket-scoped method first turns the bucket id and
 * data type into a dataset identifier. It then gets the provider through
 * InitializePersistenceProvider, which creates it on first use and reuses it afterwards.
 * Initialize must run before any other call, because the logger and statistics counter it stores
 * are used later without null checks. The provider comes from PersistenceProvidersHandler, which
 * builds it by reflection from the configuration saved here.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Cache.DataPersistence.Statistics;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.DataPersistence.PersistenceProvider;
using Alachisoft.NCache.DataPersistence.StorageUnit;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.DataPersistence;


namespace Alachisoft.NCache.DataPersistence.CacheDataHandler
{
    /// <summary>
    /// This class is a wrapper over NCache storage provider
    /// </summary>
    class NCacheDataHandler : ICacheDataHandler
    {
        private string _cacheName = string.Empty;

        /// <summary>
        /// Created lazily by InitializePersistenceProvider and then kept for the lifetime of this
        /// handler, so every later operation goes through the same provider instance.
        /// </summary>
        private IDataPersistenceProvider _dataPersistenceProvider;

        private PersistenceConfiguration _persistenceConfig;

        private IPersistenceStatisticsCounter _persistenceStatsCounter;

        public ILogger Logger { get; private set; }
      
        public void Initialize(string cacheName, PersistenceConfiguration persistenceConfig, IPersistenceStatisticsCounter persistenceStatsCounter, ILogger logger)
        {
            // Assigned before anything else because the debug check on the next statement reads
            // this property.
            Logger = logger;

            if (Logger.IsDebugEnabled)
                Logger.Debug("NCacheHandler: Initialize().");

            _cacheName = cacheName;

            _persistenceConfig = persistenceConfig;

            _persistenceStatsCounter = persistenceStatsCounter;

            // Creating the provider here brings configuration or store problems to light at
            // startup. A null result skips the checks below without failing.
            IDataPersistenceProvider dataPersistenceProvider = InitializePersistenceProvider();
            
            if (dataPersistenceProvider != null)
            {
                // The connection is tested before the store is verified, and an exception from
                // either call propagates out of Initialize.
                dataPersistenceProvider.TestConnection();
                dataPersistenceProvider.VerifyStore();
            }
        }

        public void StoreCacheItem(int bucketId, string key, StorageEntryInfo entryInfo, PersistedDataType entryType)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug($"NCacheData Handler Store Operation bucket id: {bucketId}");

            ValidateKey(key);

            // The dataset is derived from both the bucket id and the entry type; the key only
            // identifies the entry inside that dataset.
            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, entryType);

            IDataPersistenceProvider dataPersistenceProvider = InitializePersistenceProvider();
            
            // The timing sample brackets only the provider call. If StoreData throws, the end
            // sample and the counters below are skipped, so a failed write is not counted.
            _persistenceStatsCounter.MsecPerPersistenceWriteOpBeginSample();
            dataPersistenceProvider.StoreData(dataSetId, key, entryInfo);
            _persistenceStatsCounter.MsecPerPersistenceWriteOptEndSample();

            _persistenceStatsCounter.IncrementPersistenceWriteOpPerSec(1);
            _persistenceStatsCounter.SetPersistenceLastWriteTime();
        }

        public void StoreCacheItems(int bucketId, IDictionary<string, StorageEntryInfo> keyValuePairs, PersistedDataType dataType)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug($"NCacheData Handler Store Operation bucket id: {bucketId}");

            if (keyValuePairs == null)
                throw new ArgumentNullException("keyValuePairs");

            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            IDataPersistenceProvider dataPersistenceProvider = InitializePersistenceProvider();
            _persistenceStatsCounter.MsecPerPersistenceWriteOpBeginSample();
            dataPersistenceProvider.StoreData(dataSetId, keyValuePairs);
            _persistenceStatsCounter.MsecPerPersistenceWriteOptEndSample();

            // Counted by number of entries rather than calls: a batch of 25 pairs adds 25 to the
            // writes-per-second counter, not 1.
            _persistenceStatsCounter.IncrementPersistenceWriteOpPerSec(keyValuePairs.Count);
            _persistenceStatsCounter.SetPersistenceLastWriteTime();
        }

        public void RemoveCacheItem(int bucketId, string key, PersistedDataType entryType)
        {
            ValidateKey(key);

            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, entryType);

            IDataPersistenceProvider dataPersistenceProvider = InitializePersistenceProvider();
            _persistenceStatsCounter.MsecPerPersistenceWriteOpBeginSample();
            dataPersistenceProvider.RemoveData(dataSetId, key);
            _persistenceStatsCounter.MsecPerPersistenceWriteOptEndSample();

            _persistenceStatsCounter.IncrementPersistenceWriteOpPerSec(1);
            _persistenceStatsCounter.SetPersistenceLastWriteTime();
        }

        public void RemoveCacheItems(int bucketId, ICollection<string> keys, PersistedDataType entryType)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug($"NCacheData Handler RemoveCacheItems bucket id: {bucketId}");

            if (keys == null)
                throw new ArgumentNullException("keys");

            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, entryType);

            IDataPersistenceProvider dataPersistenceProvider = InitializePersistenceProvider();
            _persistenceStatsCounter.MsecPerPersistenceWriteOpBeginSample();
            dataPersistenceProvider.RemoveData(dataSetId, keys);
            _persistenceStatsCounter.MsecPerPersistenceWriteOptEndSample();

            // As with batch stores, the rate grows by the number of keys passed in, not by
            // anything the provider reports back.
            _persistenceStatsCounter.IncrementPersistenceWriteOpPerSec(keys.Count);
            _persistenceStatsCounter.SetPersistenceLastWriteTime();
        }

        public KeyValuePair<string, string> LoadCacheItem(int bucketId, string key, PersistedDataType dataType)
        {
            ValidateKey(key);

            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            IDataPersistenceProvider dataPersistenceProvider = InitializePersistenceProvider();

            _persistenceStatsCounter.MsecPerPersistenceReadOpBeginSample();
            // The read counters below are updated before the end sample, so the timed span also
            // covers those counter updates.
            KeyValuePair<string, string> keyValuePair = dataPersistenceProvider.LoadData(dataSetId, key);

            _persistenceStatsCounter.IncrementPersistenceReadOpPerSec(1);
            _persistenceStatsCounter.SetPersistenceLastReadTime();
            _persistenceStatsCounter.MsecPerPersistenceReadOptEndSample();

            // Returns a new pair holding the same key and value that the provider returned.
            return new KeyValuePair<string, string>(keyValuePair.Key, keyValuePair.Value);
        }

        public IDictionary<string, string> LoadCacheItems(int bucketId, ICollection<string> keys, PersistedDataType dataType)
        {
            if (keys == null)
                throw new ArgumentNullException("keys");

            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            // No timing sample is taken for batch loads. The rate counter grows by the number of
            // pairs returned rather than the number of keys requested.
            IDictionary<string, string> keyValuePairs = InitializePersistenceProvider().LoadData(dataSetId, keys);

            _persistenceStatsCounter.IncrementPersistenceReadOpPerSec(keyValuePairs.Count);

            return keyValuePairs;
        }

        /// <summary>
        /// Loads the whole dataset for the bucket and type in one call, without touching any
        /// statistics counter.
        /// </summary>
        public IDictionary<string, string> LoadBucketCacheItem(int bucketId, PersistedDataType dataType)
        {
            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            return InitializePersistenceProvider().LoadDataset(dataSetId);
        }

        public IDataReader<string, string> GetBucketDataReader(int bucketId, PersistedDataType dataType)
        {
            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            // Returns the provider's reader for the dataset as is; no statistics are recorded for
            // this path.
            return InitializePersistenceProvider().GetDatasetReader(dataSetId);
        }

        public void Clear(int bucketId, PersistedDataType dataType)
        {
            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            IDataPersistenceProvider dataPersistenceProvider = InitializePersistenceProvider();
            
             // A clear counts as one write and stamps the last-write time before the provider
             // call, so both are recorded even if ClearDataset throws.
             _persistenceStatsCounter.IncrementPersistenceWriteOpPerSec(1);
            _persistenceStatsCounter.SetPersistenceLastWriteTime();

            _persistenceStatsCounter.MsecPerPersistenceWriteOpBeginSample();
            dataPersistenceProvider.ClearDataset(dataSetId);
            _persistenceStatsCounter.MsecPerPersistenceWriteOptEndSample();
        }

        public void RemoveSafeDeletedRows()
        {
            // Acts on the provider as a whole rather than on one bucket's dataset.
            InitializePersistenceProvider().RemoveSafeDeletedRows();
        }

        public bool IsDataPresent(int bucketId, PersistedDataType dataType)
        {
            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            // Presence is decided by item count alone, so a dataset with zero items reports false.
            return InitializePersistenceProvider().GetDatasetItemsCount(dataSetId) > 0;
        }

        public void Dispose(int bucketId, PersistedDataType dataType)
        {
            DatasetIdentifier dataSetId = PersistenceUtil.CreateUniqueDatasetId(bucketId, dataType);

            // Releases only the dataset for this bucket and type; the provider instance itself
            // stays cached for later calls.
            InitializePersistenceProvider().DisposeDataset(dataSetId);
        }

        private void ValidateKey(string key)
        {
            // Null and empty keys are both rejected, each with ArgumentNullException.
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
        }

        private void ValidateCacheEntry(object cacheEntry)
        {
            if (cacheEntry == null)
                throw new ArgumentNullException("cacheEntry");
        }

        private IDataPersistenceProvider InitializePersistenceProvider()
        {
            // If the factory returns null, the field stays null and the next call tries to create
            // the provider again.
            if (_dataPersistenceProvider == null)
                _dataPersistenceProvider = PersistenceProvidersHandler.GetPersistenceProvider(_persistenceConfig, Logger);

            return _dataPersistenceProvider;
        }
    }
}
