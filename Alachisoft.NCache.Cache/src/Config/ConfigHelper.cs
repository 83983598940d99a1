using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.Config
{
    /// <summary>
    /// The configurations of the clustered caches running in this process, by cache name: the
    /// servers each is deployed on and the cluster port each of them listens on.
    /// </summary>
    internal static class ConfigHelper
    {
        private static readonly ConcurrentDictionary<string, CacheServerConfig> s_configs = new ConcurrentDictionary<string, CacheServerConfig>(StringComparer.OrdinalIgnoreCase);

        internal static void Register(CacheServerConfig config)
        {
            s_configs[config.Name] = config;
        }

        /// <summary>The addresses of the servers the cache's configuration names.</summary>
        internal static HashSet<IPAddress> GetServerListFromConfig(string cacheName)
        {
            HashSet<IPAddress> servers = new HashSet<IPAddress>();
            if (s_configs.TryGetValue(cacheName, out CacheServerConfig config))
                foreach (CacheDeploymentServer server in config.Servers)
                    servers.Add(IPAddress.Parse(server.IP));
            return servers;
        }

        /// <summary>The cluster address of the cache's member on <paramref name="serverName"/>; null where the configuration names no such server.</summary>
        internal static Address GetClusterAddress(string cacheName, string serverName)
        {
            if (!s_configs.TryGetValue(cacheName, out CacheServerConfig config)) return null;
            IPAddress ip = IPAddress.Parse(serverName);
            foreach (CacheDeploymentServer server in config.Servers)
                if (IPAddress.Parse(server.IP).Equals(ip))
                    return new Address(ip, server.Port == 0 ? config.Cluster.Channel.TcpPort : server.Port);
            return null;
        }

        /// <summary>Milliseconds a call to another member of the cache waits for its answer.</summary>
        internal static long GetOperationTimeout(string cacheName)
        {
            return s_configs.TryGetValue(cacheName, out CacheServerConfig config) ? config.Cluster.OpTimeout * 1000L : 60000L;
        }
    }
}
