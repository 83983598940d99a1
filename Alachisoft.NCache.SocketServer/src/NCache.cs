/*
 * Binds one client connection to a cache: the constructor subscribes to the cache's item,
 * collection and stop events, and Dispose unsubscribes them and tells the cache the client left.
 * Key registrations map a key to pairs of update and remove callback ids; update and removal
 * events go through Notify, which picks one slot of each pair and sends one response per id. A
 * removal also drops the key's registrations.
 */
using System;
using System.Collections.Generic;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>
    /// The cache a client has connected to, with the key notifications the client registered:
    /// when such a key is updated or removed, the client gets the event with its callback id.
    /// </summary>
    public sealed class NCache : ICommandExecuter
    {
        private readonly ClientManager _client;
        /// <summary>
        /// Per key, a list of [update id, remove id] pairs; a negative id means no callback of that
        /// kind.
        /// </summary>
        private readonly Dictionary<string, List<int[]>> _keyCallbacks = new Dictionary<string, List<int[]>>();

        public NCache(Caching.Cache cache, ClientManager client)
        {
            Cache = cache;
            _client = client;
            cache.ItemUpdated += OnItemUpdated;
            cache.ItemRemoved += OnItemRemoved;
            cache.CollectionChanged += OnCollectionChanged;
            cache.CacheStopped += OnCacheStopped;
        }

        public Caching.Cache Cache { get; }

        public string CacheId
        {
            get { return Cache.Name; }
        }

        public string ID
        {
            get { return Cache.Name; }
        }

        /// <summary>Registers (or, with <paramref name="unregister"/>, drops) one of the client's callbacks of a key; a key may have several.</summary>
        public void RegisterKeyNotification(string key, int updateCallbackId, int removeCallbackId, bool unregister)
        {
            // An unknown key gets an empty list even on unregister.
            lock (_keyCallbacks)
            {
                List<int[]> registered;
                if (!_keyCallbacks.TryGetValue(key, out registered))
                    _keyCallbacks[key] = registered = new List<int[]>();
                // Unregistering drops pairs matching either id: with [3,4] and [5,4],
                // unregistering (3,4) removes both; adding skips an exact duplicate.
                if (unregister)
                    registered.RemoveAll(ids => ids[0] == updateCallbackId || ids[1] == removeCallbackId);
                else if (!registered.Exists(ids => ids[0] == updateCallbackId && ids[1] == removeCallbackId))
                    registered.Add(new[] { updateCallbackId, removeCallbackId });
            }
        }

        private void OnItemUpdated(object key, EventContext eventContext)
        {
            // Slot 0 holds the update id; updates carry reason 0.
            Notify(key, 0, Response.Type.ITEM_UPDATED_CALLBACK, 0);
        }

        private void OnItemRemoved(object key, object value, ItemRemoveReason reason, BitSet flag, EventContext eventContext)
        {
            Notify(key, 1, Response.Type.ITEM_REMOVED_CALLBACK, (int)reason);
        }

        /// <summary>The cache stopped: the connection closes, so the client connects again to the cache's next run.</summary>
        private void OnCacheStopped(string cacheName, EventContext eventContext)
        {
            _client.OnCacheStopped(cacheName);
        }

        /// <summary>A data type changed: the client hears of it when the callback is its own.</summary>
        private void OnCollectionChanged(string collectionName, CollectionCallbackInfo callback, Runtime.Events.EventType eventType)
        {
            // The event is raised for every client's callbacks; only this client's own go out.
            if (callback.Client != _client.ClientID) return;
            Send(new Response
            {
                responseType = Response.Type.COLLECTION_EVENT,
                collectionEvent = new CollectionEventResponse { name = collectionName, callbackId = callback.CallbackId, eventType = (int)eventType }
            });
        }

        private void Notify(object key, int which, Response.Type type, int reason)
        {
            string name = key as string;
            // Only string keys have registrations; other keys are ignored.
            if (name == null) return;
            // Ids are collected under the lock and sent after it is released, so a slow send does
            // not hold it.
            List<int> callbackIds = new List<int>();
            lock (_keyCallbacks)
            {
                List<int[]> registered;
                if (!_keyCallbacks.TryGetValue(name, out registered)) return;
                foreach (int[] ids in registered)
                    if (ids[which] >= 0) callbackIds.Add(ids[which]);
                // A removal drops every pair of the key, update ones included, so the client must
                // register again for a re-added item.
                if (type == Response.Type.ITEM_REMOVED_CALLBACK)
                    _keyCallbacks.Remove(name);
            }
            foreach (int callbackId in callbackIds)
                Send(new Response
                {
                    responseType = type,
                    itemCallback = new ItemCallbackResponse { key = name, callbackId = callbackId, reason = reason }
                });
        }

        private void Send(Response response)
        {
            // A failed send is logged, not thrown, so it does not fail the cache's event raising.
            try
            {
                _client.SendResponse(ResponseHelper.SerializeResponse(response));
            }
            catch (System.Exception e)
            {
                SocketServer.Logger?.NCacheLog?.Error("NCache.Notify", e.ToString());
            }
        }

        public void Dispose()
        {
            // Handlers are detached first so no notice goes out after the cache is told the client
            // left.
            Cache.ItemUpdated -= OnItemUpdated;
            Cache.ItemRemoved -= OnItemRemoved;
            Cache.CollectionChanged -= OnCollectionChanged;
            Cache.CacheStopped -= OnCacheStopped;
            Cache.OnModuleClientsDisconnected(new List<string> { _client.ClientID });
            Cache.RemoveDatasetClient(_client.ClientID);
            // The connected count still includes this client, so 1 is taken off with a floor of 0:
            // 3 connected reports 2.
            Cache.OnClientDisconnected(_client.ClientID, Cache.Name, Math.Max(0, Cache.ConnectedClients.Count - 1));
        }
    }
}
