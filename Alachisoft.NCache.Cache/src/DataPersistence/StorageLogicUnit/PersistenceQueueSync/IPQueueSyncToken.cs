namespace Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync
{
    /// <summary>
    /// Marks how far a bucket's persistence queue has been written to the store.
    /// </summary>
    public interface IPQueueSyncToken
    {
        int BucketId { get; }
        PersistenceQueueMark QueueMark { get; }
        bool IsPeriodic { get; set; }
    }
}
