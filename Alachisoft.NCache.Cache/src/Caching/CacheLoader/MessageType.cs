namespace Alachisoft.NCache.Caching.CacheLoader
{
    /// <summary>What a loader message between the servers of a cluster carries.</summary>
    public enum MessageType
    {
        LOADER_REPLICATION,
        LOADER_STATUS_REPLICATION,
        READY_JOB_REPLICATION
    }
}
