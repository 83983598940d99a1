using System;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.ServiceControl
{
    /// <summary>A service of a node, reached at its server name and port.</summary>
    public abstract class ServiceBase : IDisposable
    {
        /// <param name="server">Name or address of the node; empty for this machine's service, at the address it binds to.</param>
        protected ServiceBase(string server, int port)
        {
            ServerName = string.IsNullOrEmpty(server) ? ServiceConfiguration.LoadBindToClusterIp().ToString() : server;
            Port = port;
        }

        public string ServerName { get; set; }

        public int Port { get; set; }

        /// <summary>Management calls go over TCP only.</summary>
        public bool UseTcp => true;

        /// <summary>Nothing to release: each connection it hands out is closed by its own Dispose.</summary>
        public virtual void Dispose()
        {
        }
    }
}
