namespace Alachisoft.NCache.Runtime.CacheManagement
{
    /// <summary>
    /// How a cache's node stands: with the cache running on it (NodeConnected), connected to all,
    /// some or none of the cluster's other nodes, or not reachable.
    /// </summary>
    public enum ConnectivityStatus
    {
        Connected,
        Disconnected,
        FullyConnected,
        PartialConnected,
        NotConnected,
        NodeConnected,
        NodeNotConnected,
        CacheStoped,
        /// <summary>The cache runs on the node.</summary>
        Running
    }
}
