using System;
using Alachisoft.NCache.Management.ServiceControl;

namespace Alachisoft.NCache.Management.Management.Util
{
    /// <summary>Management steps the tools run on several nodes in turn.</summary>
    public static class ManagementWorkFlow
    {
        /// <summary>
        /// Writes the mapping of the internal end point ("ip:port,port...") onto the external one
        /// (same form, ports paired by position) into the server-endpoints.ncconf of each node,
        /// reached on its management port.
        /// </summary>
        public static void UpdateServerMappingConfig(string[] servers, string internalEndPoints, string externalEndPoints, int port)
        {
            foreach (string server in servers)
            {
                using (ICacheServer cacheServer = new NCacheRPCService(server, port).GetCacheServer(TimeSpan.FromSeconds(30)))
                {
                    cacheServer.UpdateServerMappingConfig(internalEndPoints, externalEndPoints);
                }
            }
        }
    }
}
