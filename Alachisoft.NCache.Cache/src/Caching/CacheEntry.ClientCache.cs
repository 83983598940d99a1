using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheEntry
    {
        /// <summary>The callbacks a client asked for on the item; null when none.</summary>
        public Notifications Notifications { get; set; }

        /// <summary>How a write of the entry treats the item's lock and version, for the layer it is handed to.</summary>
        public LockAccessType LockAccessType { get; set; }

        /// <summary>The type name of the value the item holds, as the client gave it.</summary>
        public string ObjectType { get; set; }

        /// <summary>Ties a client cache's copy to the item in the cache behind it; null for any other entry.</summary>
        public CacheSyncDependency SyncDependency { get; set; }
    }
}
