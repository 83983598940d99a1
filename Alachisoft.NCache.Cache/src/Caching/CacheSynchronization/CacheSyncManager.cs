using System;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Locking;

namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>
    /// Keeps a client cache's copies in step with the cache behind it: each copy loaded with a
    /// sync dependency is registered with that cache, and when it reports the item changed or
    /// removed, the copy leaves the client cache's local store (the next read loads it anew).
    /// </summary>
    public class CacheSyncManager : IDisposable
    {
        /// <summary>A key of the cache behind, by the id of that cache.</summary>
        public class SyncItem
        {
            public SyncItem(object key, string cacheId)
            {
                Key = key;
                CacheId = cacheId;
            }

            public object Key { get; }

            public string CacheId { get; }

            public override bool Equals(object obj)
            {
                SyncItem other = obj as SyncItem;
                return other != null && Equals(Key, other.Key) && string.Equals(CacheId, other.CacheId);
            }

            public override int GetHashCode()
            {
                return (Key == null ? 0 : Key.GetHashCode()) ^ (CacheId == null ? 0 : CacheId.GetHashCode());
            }
        }

        private readonly CacheRuntimeContext _context;
        private readonly SyncEventListener _listener;
        private readonly Dictionary<SyncItem, ISyncCache> _registered = new Dictionary<SyncItem, ISyncCache>();

        public CacheSyncManager(CacheRuntimeContext context)
        {
            _context = context;
            _listener = new SyncEventListener(this);
        }

        /// <summary>Registers the copy of <paramref name="key"/> with the cache its dependency names.</summary>
        public void AddDependency(object key, CacheSyncDependency dependency)
        {
            SyncItem item = new SyncItem(dependency.Key ?? key, dependency.CacheId);
            lock (_registered)
            {
                if (_registered.ContainsKey(item))
                    return;
                _registered[item] = dependency.SyncCache;
            }
            dependency.SyncCache.RegisterSyncKeyNotifications((string)item.Key, _listener);
        }

        public void Synchronize(SyncItem syncItem, DependencyStatus status)
        {
            if (status != DependencyStatus.Changed)
                return;

            ISyncCache syncCache;
            lock (_registered)
            {
                if (!_registered.TryGetValue(syncItem, out syncCache))
                    return;
                _registered.Remove(syncItem);
            }
            syncCache.UnRegisterSyncKeyNotifications((string)syncItem.Key, _listener);

            // The copy is taken out of the local store itself: through the client cache it would
            // be removed from the cache behind as well.
            try
            {
                _context.CacheImpl.InternalCache.Remove(syncItem.Key, ItemRemoveReason.DependencyChanged, true, null, 0, LockAccessType.IGNORE_LOCK, new OperationContext());
            }
            catch (Exception e)
            {
                _context.NCacheLog.Error("CacheSyncManager.Synchronize", "copy of '" + syncItem.Key + "': " + e.Message);
            }
        }

        public void Dispose()
        {
            KeyValuePair<SyncItem, ISyncCache>[] registered;
            lock (_registered)
            {
                registered = new List<KeyValuePair<SyncItem, ISyncCache>>(_registered).ToArray();
                _registered.Clear();
            }
            foreach (KeyValuePair<SyncItem, ISyncCache> pair in registered)
                pair.Value.UnRegisterSyncKeyNotifications((string)pair.Key.Key, _listener);
        }
    }
}
