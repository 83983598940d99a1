/*
 * Declares the callback signatures the cache uses to report item adds, updates and removals,
 * collection changes, and a cache being cleared, stopped or started. Every one except the
 * collection and start callbacks also carries an EventContext.
 */
using Alachisoft.NCache.Common;

namespace Alachisoft.NCache.Caching
{
    public delegate void ItemAddedCallback(object key, EventContext eventContext);

    public delegate void ItemUpdatedCallback(object key, EventContext eventContext);

    public delegate void CollectionChangedCallback(string collectionName, CollectionCallbackInfo callback, Alachisoft.NCache.Runtime.Events.EventType eventType);

    public delegate void ItemRemovedCallback(object key, object value, ItemRemoveReason reason, BitSet Flag, EventContext eventContext);

    public delegate void CacheClearedCallback(EventContext eventContext);

    public delegate void CacheStoppedCallback(string cacheName, EventContext eventContext);

    public delegate void CacheStartedCallback(string cacheName);
}
