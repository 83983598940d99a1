/*
 * Holds the process-wide BridgeServer in a static field, along with the RPC service that exposes
 * it for management calls.
 */
#nullable enable

using Alachisoft.NCache.Common.RPCFramework;
using Alachisoft.NCache.Common.RPCFramework.DotNetRPC;
using Alachisoft.NCache.Management;


namespace Alachisoft.NCache.SocketServer
{
    public sealed class BridgeProvider
    {
        static BridgeServer _bridgeServer;
        static RPCService<BridgeServer> _bridgeManagementRpcService;

        public static RPCService<BridgeServer> BridgeManagementRpcService
        {
            get { return _bridgeManagementRpcService; }
        }

        public static BridgeServer Provider
        {
            get
            {
                return _bridgeServer;
            }

            set
            {
                _bridgeServer = value;
                // Each assignment builds a new RPC service around the assigned server, so
                // BridgeManagementRpcService stays null until Provider is first set and follows
                // every later change.
                _bridgeManagementRpcService = new RPCService<BridgeServer>(new TargetObject<BridgeServer>(value));
            }
        }
    }
}
