using System.Net;
using Alachisoft.NCache.Caching.CacheLoader;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Security;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>The cache's startup loader and refresher; null when its configuration names no loader.</summary>
        public CacheLoaderRefresherManager CRMgr { get; set; }

        /// <summary>The cache's log, by the name the loader's tasks use.</summary>
        public ILogger GardaRiaLog
        {
            get { return NCacheLog; }
        }

        /// <summary>Where the cache serves its clients; a server's loading work is assigned by its address.</summary>
        public CacheRenderer Render { get; set; } = new CacheRenderer();

        /// <summary>Checks the cache's callers when the cache is secured; null when it is not.</summary>
        public ICacheSecurityProvider CacheSecurityProvider { get; set; }
    }

    /// <summary>The address a cache serves its clients on.</summary>
    public partial class CacheRenderer
    {
        public IPAddress IPAddress { get; set; } = IPAddress.Loopback;

        /// <summary>The port the cache's clients reach it on; 0 while no server has set it.</summary>
        public int Port { get; set; }

        /// <summary>
        /// The socket server's counter of this name (requests/sec, clients, queues); 0 here, for a
        /// cache no socket server renders (the service's socket server renders its caches with its own).
        /// </summary>
        public virtual double GetCounterValue(string counterName)
        {
            return 0;
        }
    }
}
