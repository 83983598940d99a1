using System;
using Alachisoft.NCache.Management.RPC;

namespace Alachisoft.NCache.Management.ServiceControl
{
    /// <summary>Management calls to a node's bridge service over its management port.</summary>
    public class NCBridgeRPCService : NBridgeService
    {
        /// <summary>The bridge service's management port when its settings name none.</summary>
        public const int DefaultPort = 9817;

        /// <summary>The name the bridge service serves its <see cref="IBridgeServer"/> under.</summary>
        public const string ObjectName = "BridgeServer";

        public NCBridgeRPCService(string server) : base(server, BridgeConfigurationManager.NCacheTcpPort)
        {
        }

        public NCBridgeRPCService(string server, int port) : base(server, port)
        {
        }

        public override IBridgeServer GetBridgeServer(TimeSpan timeout)
        {
            return RemoteServerProxy.Connect<IBridgeServer>(ServerName, Port, ObjectName, timeout);
        }
    }
}
