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
        /// <summary>One connection per cache, server and user, shared by the sync caches of all the items copied from it.</summary>
        private static readonly Dictionary<string, Cache> s_connections = new Dictionary<string, Cache>();

        /// <param name="server">The server of the cache; this machine when null.</param>
        /// <param name="port">Its client port; the default one when 0.</param>
        public SyncCache(string cacheId, string server, int port, bool isInProc)
        {
            CacheId = cacheId;
            _server = server;
            _port = port;
        }

        public string CacheId { get; }

        private string _userName;
        private string _password;

        /// <summary>The user this cache is reached as, instead of <see cref="UserName"/>; the password may be encrypted.</summary>
        public void Initialize(string userName, string password, bool isEncrypted, bool isInProc)
        {
            lock (_callbacks)
            {
                _userName = userName;
                _password = password;
            }
        }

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
            string user = _userName ?? UserName;
            string id = CacheId + "|" + _server + "|" + _port + "|" + user;
            lock (s_connections)
            {
                Cache cache;
                if (!s_connections.TryGetValue(id, out cache) || !cache.IsConnected)
                {
                    CacheConnectionOptions options = new CacheConnectionOptions { FromClientCache = true };
                    if (_server != null || _port != 0)
                        options.ServerList = new List<ServerInfo> { new ServerInfo(_server ?? "127.0.0.1", _port != 0 ? _port : ServerInfo.DefaultPort) };
                    if (user != null)
                        options.UserCredentials = new Credentials(user, _userName != null ? _password : Password);
                    cache = CacheManager.GetCache(CacheId, options);
                    s_connections[id] = cache;
                }
                return cache;
            }
        }

        /// <summary>Drops the notifications of the keys registered here; the shared connection stays for the others.</summary>
        public void Dispose()
        {
            List<KeyValuePair<string, CacheDataNotificationCallback>> registered;
            lock (_callbacks)
            {
                registered = new List<KeyValuePair<string, CacheDataNotificationCallback>>(_callbacks);
                _callbacks.Clear();
            }
            foreach (KeyValuePair<string, CacheDataNotificationCallback> pair in registered)
            {
                try
                {
                    Cache().MessagingService.UnRegisterCacheNotification(pair.Key, pair.Value, EventType.ItemUpdated | EventType.ItemRemoved);
                }
                catch (Runtime.Exceptions.OperationFailedException)
                {
                    // The connection is gone, and the registrations with it.
                }
            }
        }
    }
}
