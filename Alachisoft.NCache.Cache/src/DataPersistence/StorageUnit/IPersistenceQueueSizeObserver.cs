namespace Alachisoft.NCache.DataPersistence.StorageUnit
{
    /// <summary>
    /// Told how many bytes of changes wait in a persistence queue.
    /// </summary>
    internal interface IPersistenceQueueSizeObserver
    {
        void IncrementQueueSizeBy(long value);

        void DecrementQueueSizeBy(long value);
    }
}
