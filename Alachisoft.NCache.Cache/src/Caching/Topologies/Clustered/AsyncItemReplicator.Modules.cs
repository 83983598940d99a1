namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>What a caching module's replication asks of the replicator.</summary>
    internal partial class AsyncItemReplicator
    {
        /// <summary>Set by the module's replication when the queue is not to take more operations.</summary>
        public bool ReplicatorQueueSizeHitMaxLimit { get; set; }

        /// <summary>Whether the queue is held to the cache's size.</summary>
        public bool LimitOperationsToCacheSize { get; set; }
    }
}
