using System;
using Alachisoft.NCache.Management.RPC;

namespace Alachisoft.NCache.Management.ServiceControl
{
    /// <summary>Management calls to a node's cache service over its management port.</summary>
    public class NCacheRPCService : CacheService
    {
        /// <summary>The name the service serves its <see cref="ICacheServer"/> under.</summary>
        public const string ObjectName = "CacheServer";

        /// <summary>At the management port of this machine's service settings.</summary>
        public NCacheRPCService(string server) : base(server, 0)
        {
            Port = CacheConfigManager.NCacheTcpPort;
        }

        public NCacheRPCService(string server, int port) : base(server, port)
        {
        }

        public override ICacheServer GetCacheServer(TimeSpan timeout)
        {
            return RemoteServerProxy.Connect<ICacheServer>(ServerName, Port, ObjectName, timeout);
        }

        /// <summary>The node's host name, as name resolution gives it for <see cref="ServiceBase.ServerName"/>; an address with no name is its own name.</summary>
        public string MachineName
        {
            get { try { return System.Net.Dns.GetHostEntry(ServerName).HostName; } catch (System.Net.Sockets.SocketException) { return ServerName; } }
        }

        /// <summary>Starts the node's cache service (the <c>ncached</c> unit); only this machine's service can be controlled so.</summary>
        public void Start(TimeSpan timeout) => ControlService("ncached", "start", timeout);

        public void Stop(TimeSpan timeout) => ControlService("ncached", "stop", timeout);
    }
}
