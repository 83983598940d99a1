using Alachisoft.NCache.Client.DataTypes.Collections;

namespace Alachisoft.NCache.Client.DataTypes
{
    /// <summary>Creates and opens the distributed data types of a cache.</summary>
    public interface IDataTypeManager
    {
        IDistributedList<T> CreateList<T>(string key);

        /// <summary>The list under the key, or null when the key holds none.</summary>
        IDistributedList<T> GetList<T>(string key);

        IDistributedDictionary<TKey, TValue> CreateDictionary<TKey, TValue>(string key);

        /// <summary>The dictionary under the key, or null when the key holds none.</summary>
        IDistributedDictionary<TKey, TValue> GetDictionary<TKey, TValue>(string key);
    }
}
