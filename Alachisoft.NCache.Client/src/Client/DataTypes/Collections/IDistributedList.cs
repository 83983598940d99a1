using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Events;

namespace Alachisoft.NCache.Client.DataTypes.Collections
{
    /// <summary>A list kept in the cache under <see cref="Key"/>.</summary>
    public interface IDistributedList<T> : IEnumerable<T>
    {
        string Key { get; }

        int Count { get; }

        void Add(T item);

        void Insert(int index, T item);

        /// <summary>The index of the first equal item, -1 when there is none.</summary>
        int IndexOf(T item);

        bool Remove(T item);

        void RemoveAt(int index);

        void Clear();

        /// <summary>Calls <paramref name="callback"/> when items of the data type are added, updated or removed, as <paramref name="eventType"/> asks.</summary>
        void RegisterNotification(DataTypeDataNotificationCallback callback, EventType eventType, DataTypeEventDataFilter datafilter);

        void UnRegisterNotification(DataTypeDataNotificationCallback callback, EventType eventType);
    }
}
