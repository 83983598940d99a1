namespace Alachisoft.NCache.Runtime.CacheManagement
{
    /// <summary>
    /// One server of a cache: its address, its cluster port, and whether it runs as a replica.
    /// </summary>
    public class ServerNode
    {
        public string ServerIP { get; set; }

        public int Port { get; set; }

        public bool IsReplica { get; set; }
    }
}
