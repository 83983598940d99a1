using System;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Management.ServiceControl
{
    /// <summary>A node's bridge service, whose management calls an <see cref="IBridgeServer"/> makes.</summary>
    public abstract class NBridgeService : ServiceBase
    {
        protected NBridgeService(string server, int port) : base(server, port)
        {
        }

        /// <summary>Connects to the service; a ManagementException when it cannot within the timeout.</summary>
        public abstract IBridgeServer GetBridgeServer(TimeSpan timeout);

        /// <summary>The node's host name, as name resolution gives it for <see cref="ServiceBase.ServerName"/>; an address with no name is its own name.</summary>
        public string MachineName
        {
            get { try { return System.Net.Dns.GetHostEntry(ServerName).HostName; } catch (System.Net.Sockets.SocketException) { return ServerName; } }
        }

        /// <summary>Starts the node's bridge service; only this machine's service can be controlled so.</summary>
        public void Start(TimeSpan timeout) => new CacheService("NCBridgeSvc", ServerName, Port).Start(timeout);

        public void Stop(TimeSpan timeout) => new CacheService("NCBridgeSvc", ServerName, Port).Stop(timeout);
    }
}
