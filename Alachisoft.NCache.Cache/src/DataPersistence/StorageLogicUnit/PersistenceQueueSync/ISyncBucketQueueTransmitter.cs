namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync
{
    /// <summary>
    /// Marks a bucket's persistence queue and makes the sync tokens that tell its mirror what
    /// has been persisted.
    /// </summary>
    internal interface ISyncBucketQueueTransmitter
    {
        void OnQueueEnqueue(out PersistenceQueueMark queueMark);

        void OnBucketReceived(long itemsInQueue);

        void OnSuccessfulBatchApplied(out IPQueueSyncToken syncToken);

        void GeneratePeriodicSyncToken();
    }
}
