namespace Alachisoft.NCache.Bridging.Queues
{
    /// <summary>
    /// Represents the possible results  after perfoming an enqueue operation.
    /// </summary>
    public enum EnqueuResult
    {
        /// <summary>
        /// Indicates the success of  the operation.
        /// </summary>
        Success,
        /// <summary>
        /// Indicates that there is no space available to add the item to cache.
        /// </summary>
        NotEnoughSpace,
        /// <summary>
        /// Indicates a failure during the insert of the queue item in the cache.
        /// </summary>
        CacheInsertFailure,
        /// <summary>
        /// Indicates an unexpected failure of the operation.
        /// </summary>
        Failure,
        Full,
        QueueFull,
        Disposing,
        OperationAdded,
        MaxQueueSizeReached,
        FailedToEnqueue
    }
}
