namespace Alachisoft.NCache.Runtime.CacheManagement
{
    /// <summary>
    /// Whether a cache runs on one node or across a cluster.
    /// </summary>
    public enum CacheTopology
    {
        Local,
        Clustered,
        Replicated,
        Partitioned,
        PartitionedReplica,
        Mirror
    }
}
