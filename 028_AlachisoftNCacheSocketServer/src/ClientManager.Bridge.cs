namespace Alachisoft.NCache.SocketServer
{
    /// <summary>What the bridge asks of a connection from a cache.</summary>
    public sealed partial class ClientManager
    {
        /// <summary>The id of the cache run the client is a node of, as it gave it when it connected.</summary>
        public string UniqueCacheID { get; internal set; }

        /// <summary>The address the client connects from.</summary>
        public string ClientAddress
        {
            get { return ClientIP; }
        }

        /// <summary>What the client's commands ran on stopped: the connection closes, and the client reconnects.</summary>
        public void OnCacheStopped(string cacheId)
        {
            Dispose();
        }
    }
}
