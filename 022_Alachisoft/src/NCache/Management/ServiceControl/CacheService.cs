using System;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Management.ServiceControl
{
    /// <summary>A node's cache service, whose management calls an <see cref="ICacheServer"/> makes.</summary>
    public abstract class CacheService : ServiceBase
    {
        protected CacheService(string server, int port) : base(server, port)
        {
        }

        /// <summary>Connects to the service; a ManagementException when it cannot within the timeout.</summary>
        public abstract ICacheServer GetCacheServer(TimeSpan timeout);

        /// <param name="ignoreInitialization">Kept for the callers that pass it; the connection is ready either way.</param>
        public ICacheServer GetCacheServer(TimeSpan timeout, bool ignoreInitialization)
        {
            return GetCacheServer(timeout);
        }
    }
}
