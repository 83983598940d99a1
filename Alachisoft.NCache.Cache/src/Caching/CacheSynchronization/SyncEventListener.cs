namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>Takes the change notifications of the cache behind a client cache to its sync manager.</summary>
    public class SyncEventListener
    {
        private readonly CacheSyncManager _manager;
        private readonly DatasetCacheSyncManager _datasetManager;

        public SyncEventListener(CacheSyncManager manager)
        {
            _manager = manager;
        }

        internal SyncEventListener(DatasetCacheSyncManager datasetManager)
        {
            _datasetManager = datasetManager;
        }

        /// <summary>The item of <paramref name="key"/> in the cache <paramref name="cacheId"/> changed (or was removed).</summary>
        public void OnSyncEventFired(string key, string cacheId, DependencyStatus status)
        {
            _manager.Synchronize(new CacheSyncManager.SyncItem(key, cacheId), status);
        }

        /// <summary>Items of the full-data client cache's datasets were added or updated: their copies are loaded again.</summary>
        public void SyncItemUpdated(string[] keys)
        {
            _datasetManager.Synchronize(keys, null, DependencyStatus.UnChanged);
        }

        /// <summary>An item of the full-data client cache's datasets was removed: its copy goes.</summary>
        public void SyncItemRemoved(string key)
        {
            _datasetManager.Synchronize(new CacheSyncManager.SyncItem(key, null), DependencyStatus.Changed);
        }

        /// <summary>The cache behind was cleared: so is the full-data client cache.</summary>
        public void CacheCleared()
        {
            _datasetManager.ClearCache();
        }
    }
}
