using System;
using System.Collections.Generic;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.Common;
using Alachisoft.NCache.Cache.DataPersistence.StorageLogicUnit.Indexing;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// A cache's persistence store as the cache uses it: it takes the cache's changes, writes
    /// them out in batches and loads the stored data back.
    /// </summary>
    internal interface IStorageLogicUnit : IDisposable, Alachisoft.NCache.Common.ISizableIndex
    {
        bool IsPersistenceEnabled { get; }

        void Initialize();

        LoadFromStoreResult LoadCacheEntry(string key, int bucketId);

        QueuePersistenceOpResult AddOperation(AbstractPersistenceOperation operation);

        IList<QueuePersistenceOpResult> ClearData();

        bool LoadBucketData(int bucketId);

        bool IsAnyBucketRequestedForLoading { get; }

        bool IsAnyBucketFailedDuetoCacheFull { get; }

        /// <summary>Seconds a query waits for the buckets being loaded.</summary>
        double BucketsLoadWaitTimeoutInterval { get; }

        IPersistedDataIndicesGenerator PersistedDataIndicesGenerator { get; }

        bool DataExistsInPersistenceStore(bool isCoordinatorNode);

        /// <summary>Starts writing the queued changes out.</summary>
        void Start();

        void Stop();

        /// <summary>The store's counters, read by name.</summary>
        Alachisoft.NCache.Cache.DataPersistence.Statistics.IPersistenceStatisticsCounter PersistenceStatsCounter { get; }

        /// <summary>Queues the changes a bucket's holder made to the bucket while it came over.</summary>
        void AddOperations(int bucketId, System.Collections.ArrayList operations);

        void OnBucketReceiveStarted(int bucketId);

        void OnBucketReceived(int bucketId);

        /// <summary>The bucket's data could not all be taken: the cache is full.</summary>
        void OnBucketFailedDuetoCacheFull(int bucketId);

        /// <summary>Drops the stored data of the buckets the member no longer owns.</summary>
        void RemoveExtraBuckets(IList<int> myOwnedBuckets);

        /// <summary>The changes queued for the bucket and not yet written, for the member the bucket goes to.</summary>
        System.Collections.ArrayList GetOperationsToBePersisted(int bucketId, bool removeOperationsInQueue, out System.Collections.ArrayList keysList);

        /// <summary>Stops loading the bucket: it goes to another member.</summary>
        void CancelBucketLoadingTask(int bucketId);

        /// <summary>Holds back the writes to the store; the changes wait in its queues.</summary>
        void PausePersistence();

        void ResumePersistence();

        /// <summary>Sets the store's queue counters from its buckets' queues.</summary>
        void SetPersistenceCounterValues();

        /// <summary>Closes the bucket's connection to the store.</summary>
        void DisposeConnection(int bucketId);
    }
}
