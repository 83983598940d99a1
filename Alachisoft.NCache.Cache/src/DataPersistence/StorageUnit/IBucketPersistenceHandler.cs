using System;
using System.Threading.Tasks;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.Common;
using Alachisoft.NCache.DataPersistence.StorageUnit.Common;

namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// Persists and loads one bucket's data: its queued changes, its loading and its pausing.
    /// </summary>
    internal interface IBucketPersistenceHandler : IDisposable
    {
        byte PersistenceState { get; }

        bool IsDataPresent { get; }

        long PersistenceQueueCount { get; }

        QueuePersistenceOpResult AddOperation(AbstractPersistenceOperation operation);

        Task<PersistedOperationsInfo> PersistData();

        void RemoveSafeDeletedRows();

        LoadFromStoreResult LoadCacheEntry(string key);

        bool RequestLoading(out bool isBucketReassigned);

        bool LoadBucketData();

        void CancelBucketLoadingTask();

        void ClearBucketData(long operationId);

        void DecrementQueueSizeBy(long value);

        void PausePersistence();

        void ValidatePause();

        void ResumePersistence();

        int BucketId { get; }

        void DisposeConnection();

        /// <summary>The queued changes not yet written, for the member the bucket goes to.</summary>
        System.Collections.ArrayList GetOperationsToBePersisted(bool moveData, out System.Collections.ArrayList keysList);

        /// <summary>Queues the changes the bucket's previous holder had not written.</summary>
        void AddOperations(System.Collections.ArrayList operations);

        void OnBucketReceiveStarted();

        void OnBucketReceived();

        void AddQueueMark(Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync.PersistenceQueueMark queueMark);

        void AddSyncToken(Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync.IPQueueSyncToken syncToken);

        void GeneratePeriodicToken();

        void ApplySyncToken();
    }
}
