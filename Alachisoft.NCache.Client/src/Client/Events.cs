using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client
{
    /// <summary>Called when an item a client registered for changes as the registration asked.</summary>
    public delegate void CacheDataNotificationCallback(string key, CacheEventArg args);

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

    /// <summary>Called when a data type a client registered for has items added, updated or removed.</summary>
    public delegate void DataTypeDataNotificationCallback(string collectionName, DataTypeEventArg collectionEventArgs);

    /// <summary>What happened to the items of the data type a notification is about.</summary>
    public class DataTypeEventArg : CacheEventArg
    {
        public DataTypeEventArg(string cacheName, EventType eventType) : base(cacheName, eventType)
        {
        }
    }

    /// <summary>The notifications of a cache a client registers for.</summary>
    public interface IMessagingService
    {
        /// <summary>Calls <paramref name="callback"/> when the item of the key has one of the changes of <paramref name="eventType"/>.</summary>
        void RegisterCacheNotification(string key, CacheDataNotificationCallback callback, EventType eventType);

        void UnRegisterCacheNotification(string key, CacheDataNotificationCallback callback, EventType eventType);
    }
}
