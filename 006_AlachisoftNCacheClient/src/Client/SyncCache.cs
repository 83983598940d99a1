using System.Collections.Generic;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client
{
    /// <summary>
    /// The cache a client cache keeps copies from, reached over this client: the keys registered
    /// here get item-updated and item-removed notifications from the service, and each one is
    /// told to the key's listener as a change.
    /// </summary>
    public class SyncCache : ISyncCache
    {
        /// <summary>The user the client cache reaches the cache behind it as; none when null.</summary>
        public static string UserName { get; set; }

        public static string Password { get; set; }

        private readonly string _server;
        private readonly int _port;
        private readonly Dictionary<string, CacheDataNotificationCallback> _callbacks = new Dictionary<string, CacheDataNotificationCallback>();
        private ICache _cache;

        /// <param name="server">The server of the cache; this machine when null.</param>
        /// <param name="port">Its client port; the default one when 0.</param>
        public SyncCache(string cacheId, string server, int port, bool isInProc)
        {
            CacheId = cacheId;
            _server = server;
            _port = port;
        }

        public string CacheId { get; }

        public void RegisterSyncKeyNotifications(string key, SyncEventListener listener)
        {
            CacheDataNotificationCallback callback = delegate (string changedKey, CacheEventArg args)
            {
                listener.OnSyncEventFired(changedKey, CacheId, DependencyStatus.Changed);
            };
            lock (_callbacks)
                _callbacks[key] = callback;
            Cache().MessagingService.RegisterCacheNotification(key, callback, EventType.ItemUpdated | EventType.ItemRemoved);
        }

        public void UnRegisterSyncKeyNotifications(string key, SyncEventListener listener)
        {
            CacheDataNotificationCallback callback;
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(key, out callback))
                    return;
                _callbacks.Remove(key);
            }
            Cache().MessagingService.UnRegisterCacheNotification(key, callback, EventType.ItemUpdated | EventType.ItemRemoved);
        }

        private ICache Cache()
        {
            lock (_callbacks)
            {
                if (_cache == null)
                {
                    CacheConnectionOptions options = new CacheConnectionOptions();
                    if (_server != null || _port != 0)
                        options.ServerList = new List<ServerInfo> { new ServerInfo(_server ?? "127.0.0.1", _port != 0 ? _port : ServerInfo.DefaultPort) };
                    if (UserName != null)
                        options.UserCredentials = new Credentials(UserName, Password);
                    _cache = CacheManager.GetCache(CacheId, options);
                }
                return _cache;
            }
        }

        public void Dispose()
        {
            lock (_callbacks)
            {
                _callbacks.Clear();
                _cache?.Dispose();
                _cache = null;
            }
        }
    }
}
