/*
 * Builds the bridge cache object for a cache id, environment, server list and port by passing all
 * four straight to the BridgeCache constructor.
 */
#nullable enable

using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Client;

namespace Alachisoft.NCache.SocketServer
{

    public class BridgeCacheFactory : IBridgeCacheFactory
    {
        #region IBridgeCacheFactory Members

        public IBridgeCache Create(string cacheId, string environment, BridgeServerInfo[] server, int port)
        {
            return new BridgeCache(cacheId, environment, server, port);
        }

        #endregion
    }
}
