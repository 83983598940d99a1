namespace Alachisoft.NCache.Client.Core
{
    /// <summary>What the administration tools read of a cache beyond the client API.</summary>
    public interface IToolCache
    {
        /// <summary>The store of the cache (distributed-cache, distributed-cache-persistence, ...), as the service told it on connecting.</summary>
        string GetStoreType();

        /// <summary>The item as the cache stores it: its serialized value and flag, version, expiration, group and entry type; null when the key holds nothing.</summary>
        CacheItem GetInternalCacheItem(string key);
    }
}
