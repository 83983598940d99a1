using System.Collections.Generic;

namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>
    /// What a client cache asks the manager that keeps its datasets in step with the cache behind
    /// it: the datasets it keeps whole, and whether a miss may go on to the cache behind.
    /// </summary>
    public interface ICacheSyncManager
    {
        HashSet<string> GetSyncCacheClientRefDatasets();

        bool DisableL2FallbackOnMiss { get; }

        /// <summary>Queues a key read from the client cache, so the cache behind resets its sliding expiration.</summary>
        void AddToTouch(string key);
    }
}
