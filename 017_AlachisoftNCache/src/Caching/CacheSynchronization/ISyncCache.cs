using System;

namespace Alachisoft.NCache.Caching.CacheSynchronization
{
    /// <summary>
    /// The cache a client cache keeps copies from, as the client cache's synchronization reaches
    /// it: it tells a listener when an item of a key registered with it is updated or removed.
    /// </summary>
    public interface ISyncCache : IDisposable
    {
        string CacheId { get; }

        void RegisterSyncKeyNotifications(string key, SyncEventListener listener);

        void UnRegisterSyncKeyNotifications(string key, SyncEventListener listener);
    }
}
