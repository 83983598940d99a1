namespace Alachisoft.NCache.Runtime.CacheManagement
{
    /// <summary>
    /// The status of a cache on one server, with the servers it is connected to.
    /// </summary>
    public class NodeStatus
    {
        public ServerNode NodeInfo { get; set; }

        public ConnectivityStatus ConnectivityStatus { get; set; }

        public ServerNode[] ConnectedNodes { get; set; }
    }
}
