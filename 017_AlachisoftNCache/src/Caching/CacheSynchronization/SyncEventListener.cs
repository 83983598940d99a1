namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>Takes the change notifications of the cache behind a client cache to its sync manager.</summary>
    public class SyncEventListener
    {
        private readonly CacheSyncManager _manager;

        public SyncEventListener(CacheSyncManager manager)
        {
            _manager = manager;
        }

        /// <summary>The item of <paramref name="key"/> in the cache <paramref name="cacheId"/> changed (or was removed).</summary>
        public void OnSyncEventFired(string key, string cacheId, DependencyStatus status)
        {
            _manager.Synchronize(new CacheSyncManager.SyncItem(key, cacheId), status);
        }
    }
}
