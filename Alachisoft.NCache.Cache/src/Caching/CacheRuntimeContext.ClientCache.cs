using Alachisoft.NCache.Caching.CacheSynchronization;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>The manager of a full-data client cache's datasets; null for any other cache.</summary>
        public ICacheSyncManager DatasetSyncManager { get; set; }

        /// <summary>The cache behind a full-data client cache, as its client reaches it; set before the client cache starts.</summary>
        public ISyncCache SyncCache { get; set; }

        /// <summary>Keeps a client cache's copies in step with the cache behind it; null for any other cache.</summary>
        public CacheSyncManager SyncManager { get; set; }

        /// <summary>Whether values the cache hands out of the process are compressed; off unless set.</summary>
        public bool CompressionEnabled { get; set; }

        /// <summary>The byte length above which a value is compressed when compression is on.</summary>
        public long CompressionThreshold { get; set; }
    }
}
