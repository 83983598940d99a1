using System;
using System.Linq;
using System.Net;
using Alachisoft.NCache.Automation.NetCore.NCacheClient;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Automation.Util
{
    public static partial class ToolsUtil
    {
        /// <summary>
        /// Sets the options' servers from a server list ("host[:port]", comma separated; the cache's
        /// deployed servers when empty); an entry without a port gets this install's client port
        /// (NCacheServer.Port).
        /// </summary>
        public static CacheConnectionOptions AddServersInCacheConnectionOptions(string servers, CacheConnectionOptions options, string cacheName, bool isLoadBalancerEnabled)
        {
            ServiceConfiguration.LoadBindToClusterIp();
            if (string.IsNullOrWhiteSpace(servers))
                servers = GetDeployedServers(cacheName);
            servers = string.Join(",", servers.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(WithInstallPort));
            options.ServerList = NCacheClientBuilder.ForCache(cacheName).AddServers(servers, isLoadBalancerEnabled).BuildOptions().ServerList;
            return options;
        }

        private static string WithInstallPort(string entry)
        {
            if (IPEndPoint.TryParse(entry, out IPEndPoint endPoint))
                return endPoint.Port != 0 ? entry : new IPEndPoint(endPoint.Address, ServiceConfiguration.Port).ToString();
            return entry.Contains(':') ? entry : entry + ":" + ServiceConfiguration.Port;
        }
    }
}
