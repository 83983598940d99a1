using System;
using System.Collections;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Web.Caching
{
    /// <summary>Why an item left the cache, as the old callbacks report it.</summary>
    public enum CacheItemRemovedReason
    {
        DependencyChanged,
        Expired,
        Removed,
        Underused
    }

    public delegate void CacheItemUpdatedCallback(string key);

    public delegate void CacheItemRemovedCallback(string key, object value, CacheItemRemovedReason reason);

    public delegate void CacheClearedCallback();

    public delegate void CacheStoppedCallback(string cacheId);

    public delegate void CustomEventCallback(object notifId, object data);

    public delegate void CacheDataNotificationCallback(string key, CacheEventArg arg);

    public delegate void QueryDataNotificationCallback(string key, CQEventArg arg);

    /// <summary>Called with the outcome of write-behind writes, by key.</summary>
    public delegate void DataSourceItemsAddedCallback(IDictionary result);

    public delegate void DataSourceItemsUpdatedCallback(IDictionary result);

    public delegate void DataSourceItemsRemovedCallback(IDictionary result);

    public delegate void ContinuousQueryItemAddedCallback(string key);

    public delegate void ContinuousQueryItemUpdatedCallback(string key);

    public delegate void ContinuousQueryItemRemovedCallback(string key);

    public delegate void ContinuousQueryClearCallback();

    public delegate void MemberJoinedCallback(Net.NodeInfo nodeInfo);

    public delegate void MemberLeftCallback(Net.NodeInfo nodeInfo);

    /// <summary>An adapter that hands a client callback on to the old delegate it holds.</summary>
    interface IDelegateWrapper
    {
        Delegate WrappedDeleage { get; }
    }

    /// <summary>What happened to the item a notification is about.</summary>
    public class CacheEventArg
    {
        public CacheEventArg(string cacheName, EventType eventType)
        {
            CacheName = cacheName;
            EventType = eventType;
        }

        public string CacheName { get; }

        public EventType EventType { get; }
    }

    /// <summary>What happened to an item of a continuous query's result set.</summary>
    public class CQEventArg : CacheEventArg
    {
        public CQEventArg(string cacheName, EventType eventType) : base(cacheName, eventType)
        {
        }
    }
}
