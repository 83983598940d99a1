using System;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management.ServiceControl;

namespace Alachisoft.NCache.Management
{
    /// <summary>The contexts a management call to the cache service is made from.</summary>
    public static class CacheManagement
    {
        public enum CacheContext
        {
            IpcHead
        }
    }

    /// <summary>Runs calls on the cache service of a node for a process that cannot run them itself.</summary>
    public static class CacheServerModerator
    {
        /// <summary>Has the service at the management address run the security-provider call; its result comes back.</summary>
        public static object VerifySecurityFromService(string ip, int port, CacheManagement.CacheContext context, SecurityVerificationParams parameters)
        {
            using (ICacheServer cacheServer = new NCacheRPCService(ip, port).GetCacheServer(TimeSpan.FromSeconds(30)))
                return cacheServer.VerifySecurity(parameters);
        }
    }
}
