/*
 * Enumerates three owner details: cache name, cache type and server nodes.
 */
using System;

namespace Alachisoft.NCache.PersistenceProviders.Enum
{
    public enum StoreOwnerInfo
    {
        OwnerCacheName, OwnerCacheType, CacheServerNodes
    }
}
