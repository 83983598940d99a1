using System;
using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>
    /// Ties a client cache's copy of an item to the item of the same key in the cache behind it,
    /// reached through <see cref="SyncCache"/> as the user given.
    /// </summary>
    [Serializable]
    public class CacheSyncDependency
    {
        public static CacheSyncDependency Create(PoolManager poolManager, string cacheId, string key, ISyncCache syncCache, string userId, string password)
        {
            return new CacheSyncDependency { CacheId = cacheId, Key = key, SyncCache = syncCache, UserId = userId, Password = password };
        }

        public string CacheId { get; private set; }

        public string Key { get; private set; }

        [NonSerialized]
        private ISyncCache _syncCache;

        public ISyncCache SyncCache
        {
            get { return _syncCache; }
            private set { _syncCache = value; }
        }

        public string UserId { get; private set; }

        public string Password { get; set; }

        /// <summary>Whether the user's credentials are kept encrypted; they are kept as given.</summary>
        public bool IsEncrypted { get; set; }
    }
}
