using Alachisoft.NCache.Automation.NetCore.NCacheClient;
using Alachisoft.NCache.Client;

namespace Alachisoft.NCache.Automation.Util
{
    public static partial class ToolsUtil
    {
        /// <summary>Sets the options' servers from a server list ("host[:port]", comma separated; the cache's deployed servers when empty).</summary>
        public static CacheConnectionOptions AddServersInCacheConnectionOptions(string servers, CacheConnectionOptions options, string cacheName, bool isLoadBalancerEnabled)
        {
            options.ServerList = NCacheClientBuilder.ForCache(cacheName).AddServers(servers, isLoadBalancerEnabled).BuildOptions().ServerList;
            return options;
        }
    }
}
