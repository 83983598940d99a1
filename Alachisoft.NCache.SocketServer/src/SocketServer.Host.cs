using System.Net;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.RPC;
using Alachisoft.NCache.Management.ServiceControl;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>The command set a listener serves.</summary>
    public enum CommandManagerType
    {
        /// <summary>The client protocol of caches and their clients.</summary>
        NCacheClient,
        /// <summary>The management calls of the tools.</summary>
        NCacheManagement
    }

    public enum ConnectionManagerType
    {
        Management
    }

    /// <summary>What a client listener is set up for.</summary>
    public enum SocketServerInitializer
    {
        None,
        BridgeClient
    }

    /// <summary>
    /// A listener of a hosted service on one port: the client protocol (<see cref="ConnectionManager"/>)
    /// or the management calls (the bridge server under <see cref="NCBridgeRPCService.ObjectName"/>).
    /// </summary>
    public partial class SocketServer
    {
        private static readonly IBridgeCacheFactory s_bridgeCacheFactory = new BridgeCacheFactory();

        private readonly int _port;
        private ConnectionManager _connectionManager;
        private RpcListener _managementListener;

        /// <summary>The buffer sizes are left to the system: the listeners set none of their own.</summary>
        public SocketServer(int port, int sendBufferSize, int receiveBufferSize)
        {
            _port = port;
        }

        /// <summary>Makes the bridges' connections to their target caches.</summary>
        public static IBridgeCacheFactory BridgeCacheFactory
        {
            get { return s_bridgeCacheFactory; }
        }

        /// <summary>Where the hosted components send their metrics; none unless set.</summary>
        public IMetricsTransporterFactory MetricsTransporterFactory { get; set; }

        /// <summary>The port it listens on; the one the system chose when created with 0.</summary>
        public int Port
        {
            get { return _connectionManager != null ? _connectionManager.Port : _managementListener.Port; }
        }

        /// <summary>Listens on the address (any when null) for the given command set.</summary>
        public void Start(IPAddress bindIP, LoggerNames loggerName, string serviceName, CommandManagerType commandManagerType,
            ConnectionManagerType connectionManagerType, SocketServerInitializer initializer)
        {
            IPAddress address = bindIP ?? IPAddress.Any;
            if (commandManagerType == CommandManagerType.NCacheManagement)
            {
                RpcListener listener = new RpcListener(address, _port);
                listener.Register(NCBridgeRPCService.ObjectName, typeof(IBridgeServer), new BridgeServer());
                listener.Start();
                _managementListener = listener;
            }
            else
            {
                ConnectionManager connectionManager = new ConnectionManager();
                connectionManager.Start(address, _port);
                _connectionManager = connectionManager;
            }
        }

        /// <summary>Accepts no more connections; the listeners close their connections with it.</summary>
        public void StopListening()
        {
            Stop();
        }

        public void Stop()
        {
            _managementListener?.Stop();
            _managementListener = null;
            _connectionManager?.Stop();
            _connectionManager = null;
        }
    }
}
