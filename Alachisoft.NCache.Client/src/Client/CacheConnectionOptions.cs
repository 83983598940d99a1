using System;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Client
{
    /// <summary>How a client connects to a cache: the servers to try in order, the user, the timeouts.</summary>
    public class CacheConnectionOptions
    {
        public IList<ServerInfo> ServerList { get; set; }

        public Credentials UserCredentials { get; set; }

        public SecurityOptions Security { get; set; }

        /// <summary>The client certificate to present to a server that requires TLS.</summary>
        public string TLSCertPath { get; set; }

        /// <summary>Connect to the cache on the servers, not to a client cache in front of it.</summary>
        public bool? IgnoreClientCache { get; set; }

        /// <summary>The connection is a client cache's to the cache behind it: with no servers given, it goes to those the client cache was opened with.</summary>
        public bool FromClientCache { get; set; }

        public TimeSpan? ConnectionTimeout { get; set; }

        public TimeSpan? ClientRequestTimeOut { get; set; }
    }

    /// <summary>A server of a cache and its client port.</summary>
    public class ServerInfo
    {
        public const int DefaultPort = 9800;

        public ServerInfo(string name, int port = DefaultPort)
        {
            Name = name;
            Port = port;
        }

        public string Name { get; set; }

        public int Port { get; set; }

        /// <summary>The address is a load balancer in front of the servers.</summary>
        public bool IsLoadBalancer { get; set; }
    }

    /// <summary>The user a client connects as.</summary>
    public class SecurityOptions
    {
        public Credentials UserCredentials { get; set; }
    }
}
