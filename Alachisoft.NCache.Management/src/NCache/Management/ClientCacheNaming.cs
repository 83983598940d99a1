namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// The name a cache's client cache gets: never the cache's own, since the client cache runs in
    /// the client's process beside its connection to the cache.
    /// </summary>
    public static class ClientCacheNaming
    {
        public static string Derive(string cacheName)
        {
            return cacheName + "_clientcache";
        }
    }
}
