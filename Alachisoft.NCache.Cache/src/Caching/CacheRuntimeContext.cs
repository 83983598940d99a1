using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// What the layers of one cache share while it runs.
    /// </summary>
    public partial class CacheRuntimeContext
    {
        /// <summary>The cache object at the top.</summary>
        public Cache CacheRoot { get; set; }

        /// <summary>The topology: the first layer under the cache object.</summary>
        public CacheBase CacheImpl { get; set; }

        public ILogger NCacheLog { get; set; }

        public ExpirationManager ExpiryMgr { get; set; }

        /// <summary>Pool for objects that are never handed back.</summary>
        public PoolManager FakeObjectPool { get; set; }

        /// <summary>Pool for objects that live only for one operation.</summary>
        public PoolManager TransactionalPoolManager { get; set; }

        public bool InProc { get; set; }

        public string SerializationContext { get; set; }
    }
}
