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

        /// <summary>The frame of a reply; an exception reply carries <paramref name="message"/> as its message.</summary>
        internal byte[] ReplyPacket(Alachisoft.NCache.Common.Protobuf.Response response, string message)
        {
            if (response.exception != null && message != null)
                response.exception.message = message;
            return Alachisoft.NCache.Common.Util.ResponseHelper.SerializeResponse(response);
        }

        /// <summary>What the client's commands ran on stopped: the connection closes, and the client reconnects.</summary>
        public void OnCacheStopped(string cacheId)
        {
            Dispose();
        }
    }
}
