using System.Collections.Generic;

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
    }
}
