namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Kind of process or entity that publishes counters to the metric server. The plural members
    /// pick a port range for per-instance listeners; the last members are other names for the
    /// same publishers.
    /// </summary>
    public enum Publisher
    {
        Cache,
        Client,
        Bridge,
        BridgedCache,
        BridgeSource,
        BridgeDestination,
        Node,
        NCachePersistence,
        NCacheLucene,
        Perfmon,
        Caches,
        Clients,
        Bridges,
        BridgeSources,
        PartitionOfReplica,
        PartitionReplica,

        NCache = Cache,
        CLIENT = Client,
        Lucene = NCacheLucene
    }
}
