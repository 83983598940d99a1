using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client.DataTypes.Collections
{
    /// <summary>A dictionary kept in the cache under <see cref="Key"/>.</summary>
    public interface IDistributedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        string Key { get; }

        int Count { get; }

        /// <summary>Gets the value of a key (a missing key throws <see cref="KeyNotFoundException"/>) or stores it.</summary>
        TValue this[TKey key] { get; set; }

        /// <summary>Adds the entry; fails when the key is taken.</summary>
        void Add(TKey key, TValue value);

        bool TryGetValue(TKey key, out TValue value);

        bool Remove(TKey key);

        void Clear();

        /// <summary>Calls <paramref name="callback"/> when items of the data type are added, updated or removed, as <paramref name="eventType"/> asks.</summary>
        void RegisterNotification(DataTypeDataNotificationCallback callback, EventType eventType, DataTypeEventDataFilter datafilter);

        void UnRegisterNotification(DataTypeDataNotificationCallback callback, EventType eventType);
    }
}
