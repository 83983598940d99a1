namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>How a cache is laid out: on one server, or over a cluster and in which way.</summary>
    public enum CacheTopology
    {
        Local,
        Clustered,
        Partitioned,
        PartitionedReplica,
        PartitionOfReplicas,
        // Names the caching modules use for their supported topologies.
        Replicated,
        PartitionedReplicas,
        InProc,
        // The name the bridge pages use for a partition-of-replicas cache.
        PartitionReplica,
        // Every cache of a node, as the details page looks a cache up by name.
        All
    }
}
