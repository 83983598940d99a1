using System;
using Alachisoft.NCache.Client.DataTypes;
using Alachisoft.NCache.Runtime.Caching;

namespace Alachisoft.NCache.Client
{
    /// <summary>A cache as a client uses it.</summary>
    public interface ICache : IDisposable
    {
        /// <summary>The number of items in the cache.</summary>
        long Count { get; }

        IDataTypeManager DataTypeManager { get; }

        IMessagingService MessagingService { get; }

        /// <summary>Adds the item; fails when the key is taken.</summary>
        void Add(string key, object value);

        void Add(string key, CacheItem item);

        /// <summary>Stores the item over whatever the key holds.</summary>
        void Insert(string key, object value);

        void Insert(string key, CacheItem item);

        /// <summary>The value of the key, or the default of <typeparamref name="T"/> when it holds nothing.</summary>
        T Get<T>(string key);

        /// <summary>As <see cref="Get{T}(string)"/>; on a miss the cache may load the item through its read-through provider.</summary>
        T Get<T>(string key, ReadThruOptions readThruOptions);

        /// <summary>The item of the key, or null when it holds nothing.</summary>
        CacheItem GetCacheItem(string key);

        void Remove(string key);

        bool Contains(string key);

        void Clear();

        /// <summary>Walks the cache's keys (an <see cref="System.Collections.IDictionaryEnumerator"/>: each key with its value).</summary>
        System.Collections.IEnumerator GetEnumerator();
    }
}
