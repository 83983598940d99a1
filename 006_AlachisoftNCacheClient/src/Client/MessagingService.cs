using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client
{
    /// <summary>
    /// Key notifications: each registration gets a callback id the service sends back with the
    /// event; the callback runs on a pool thread.
    /// </summary>
    internal sealed class MessagingService : IMessagingService
    {
        private readonly Cache _cache;
        private readonly Dictionary<int, CacheDataNotificationCallback> _callbacks = new Dictionary<int, CacheDataNotificationCallback>();
        private int _lastCallbackId;

        internal MessagingService(Cache cache)
        {
            _cache = cache;
        }

        public void RegisterCacheNotification(string key, CacheDataNotificationCallback callback, EventType eventType)
        {
            int id;
            lock (_callbacks)
            {
                id = ++_lastCallbackId;
                _callbacks[id] = callback;
            }
            Send(key, (eventType & EventType.ItemUpdated) != 0 ? id : -1, (eventType & EventType.ItemRemoved) != 0 ? id : -1, false);
        }

        public void UnRegisterCacheNotification(string key, CacheDataNotificationCallback callback, EventType eventType)
        {
            Send(key, -1, -1, true);
            lock (_callbacks)
            {
                foreach (KeyValuePair<int, CacheDataNotificationCallback> registered in new List<KeyValuePair<int, CacheDataNotificationCallback>>(_callbacks))
                    if (registered.Value == callback) _callbacks.Remove(registered.Key);
            }
        }

        private void Send(string key, int updateCallbackId, int removeCallbackId, bool unregister)
        {
            _cache.Send(new Command
            {
                type = Command.Type.REGISTER_KEY_NOTIF,
                registerKeyNotifCommand = new RegisterKeyNotifCommand { key = key, updateCallbackId = updateCallbackId, removeCallbackId = removeCallbackId, unregister = unregister }
            });
        }

        internal void OnEvent(Response response)
        {
            ItemCallbackResponse item = response.itemCallback;
            if (item == null) return;
            CacheDataNotificationCallback callback;
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(item.callbackId, out callback)) return;
            }
            EventType type = response.responseType == Response.Type.ITEM_REMOVED_CALLBACK ? EventType.ItemRemoved : EventType.ItemUpdated;
            ThreadPool.QueueUserWorkItem(delegate { callback(item.key, new CacheEventArg(_cache.Name, type)); });
        }
    }
}
