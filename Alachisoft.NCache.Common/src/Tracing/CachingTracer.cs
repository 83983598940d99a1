namespace Alachisoft.NCache.Common.Tracing
{
    /// <summary>The process-wide event sources of the cache engine: one instance of each source name.</summary>
    public static class CachingTracer
    {
        public static ClientCacheEventSource ClientCacheLog = new ClientCacheEventSource();
    }
}
