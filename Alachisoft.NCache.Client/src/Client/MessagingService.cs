/*
 * Keeps the client-side tables that map callback ids to key and data-type notification callbacks,
 * sends key registrations to the service, and dispatches incoming event responses to the matching
 * callback. Registration assigns or reuses an id under a lock and then sends it. OnEvent looks the
 * id up under the same lock and queues the call to the thread pool. An event whose id is no longer
 * in the table is dropped.
 */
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
        /// <summary>
        /// Ids start from 1. In RegisterCacheNotification, 0 means not yet registered, and -1 is
        /// sent for an event type the registration does not ask for.
        /// </summary>
        private int _lastCallbackId;
        private readonly Dictionary<short, DataTypeDataNotificationCallback> _collectionCallbacks = new Dictionary<short, DataTypeDataNotificationCallback>();
        /// <summary>
        /// This counter is separate from the key callback ids, and its ids are short, matching the
        /// id a collection event carries after the cast in OnEvent.
        /// </summary>
        private short _lastCollectionCallbackId;

        internal MessagingService(Cache cache)
        {
            _cache = cache;
        }

        public void RegisterCacheNotification(string key, CacheDataNotificationCallback callback, EventType eventType)
        {
            int id = 0;
            lock (_callbacks)
            {
                // A callback registered before keeps its id, so it is raised once per change.
                foreach (KeyValuePair<int, CacheDataNotificationCallback> registered in _callbacks)
                    if (registered.Value == callback) id = registered.Key;
                if (id == 0)
                {
                    id = ++_lastCallbackId;
                    _callbacks[id] = callback;
                }
            }
            // Each event kind is sent the id or -1. For ItemUpdated alone with id 3, the service
            // receives update id 3 and remove id -1.
            Send(key, (eventType & EventType.ItemUpdated) != 0 ? id : -1, (eventType & EventType.ItemRemoved) != 0 ? id : -1, false);
        }

        public void UnRegisterCacheNotification(string key, CacheDataNotificationCallback callback, EventType eventType)
        {
            List<int> ids = new List<int>();
            lock (_callbacks)
            {
                // The loop runs over a copy because entries are removed inside it. Every id mapped
                // to this callback is dropped and then unregistered, each sent as both the update
                // and the remove id.
                foreach (KeyValuePair<int, CacheDataNotificationCallback> registered in new List<KeyValuePair<int, CacheDataNotificationCallback>>(_callbacks))
                    if (registered.Value == callback) { _callbacks.Remove(registered.Key); ids.Add(registered.Key); }
            }
            foreach (int id in ids)
                Send(key, id, id, true);
        }

        private void Send(string key, int updateCallbackId, int removeCallbackId, bool unregister)
        {
            _cache.Send(new Command
            {
                type = Command.Type.REGISTER_KEY_NOTIF,
                registerKeyNotifCommand = new RegisterKeyNotifCommand { key = key, updateCallbackId = updateCallbackId, removeCallbackId = removeCallbackId, unregister = unregister }
            });
        }

        /// <summary>The id the service sends back with the data type's events of the callback.</summary>
        internal short AddCollectionCallback(DataTypeDataNotificationCallback callback)
        {
            lock (_collectionCallbacks)
            {
                // A callback registered before keeps its id, so it is raised once per change.
                foreach (KeyValuePair<short, DataTypeDataNotificationCallback> registered in _collectionCallbacks)
                    if (registered.Value == callback) return registered.Key;
                short id = ++_lastCollectionCallbackId;
                _collectionCallbacks[id] = callback;
                return id;
            }
        }

        /// <summary>Drops the callback; the ids it had.</summary>
        internal List<short> RemoveCollectionCallback(DataTypeDataNotificationCallback callback)
        {
            List<short> ids = new List<short>();
            lock (_collectionCallbacks)
            {
                foreach (KeyValuePair<short, DataTypeDataNotificationCallback> registered in _collectionCallbacks)
                    if (registered.Value == callback) ids.Add(registered.Key);
                foreach (short id in ids) _collectionCallbacks.Remove(id);
            }
            return ids;
        }

        internal void OnEvent(Response response)
        {
            CollectionEventResponse collectionEvent = response.collectionEvent;
            if (collectionEvent != null)
            {
                DataTypeDataNotificationCallback collectionCallback;
                lock (_collectionCallbacks)
                {
                    // The service's int id is cast to short to match the ids AddCollectionCallback
                    // hands out.
                    if (!_collectionCallbacks.TryGetValue((short)collectionEvent.callbackId, out collectionCallback)) return;
                }
                // The lookup holds the lock, but the call does not: the callback runs later on a
                // pool thread, outside the lock.
                ThreadPool.QueueUserWorkItem(delegate { collectionCallback(collectionEvent.name, new DataTypeEventArg(_cache.Name, (EventType)collectionEvent.eventType)); });
                return;
            }
            ItemCallbackResponse item = response.itemCallback;
            if (item == null) return;
            CacheDataNotificationCallback callback;
            lock (_callbacks)
            {
                if (!_callbacks.TryGetValue(item.callbackId, out callback)) return;
            }
            // Any item callback response other than ITEM_REMOVED_CALLBACK is reported as
            // ItemUpdated.
            EventType type = response.responseType == Response.Type.ITEM_REMOVED_CALLBACK ? EventType.ItemRemoved : EventType.ItemUpdated;
            ThreadPool.QueueUserWorkItem(delegate { callback(item.key, new CacheEventArg(_cache.Name, type)); });
        }
    }
}
