using Alachisoft.NCache.Caching.CacheLoader;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.RPCFramework;

namespace Alachisoft.NCache.Management.RPC
{
    /// <summary>
    /// A connection to a bridge service's management port, carrying management commands as the
    /// loader's channel does (protobuf envelopes with compact-binary payloads).
    /// </summary>
    public class RemoteBridgeServer : RemoteServerBase
    {
        public RemoteBridgeServer(string server, int port) : base(server, port)
        {
        }

        protected override IChannelFormatter GetChannelFormatter()
        {
            return new LoaderChannelFormatter();
        }
    }
}
