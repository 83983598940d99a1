using System.Collections.Generic;

namespace Alachisoft.NCache.Client.DataTypes.Collections
{
    /// <summary>A queue kept in the cache, walked from its head.</summary>
    public interface IDistributedQueue<T> : IEnumerable<T>
    {
    }

    /// <summary>A set kept in the cache.</summary>
    public interface IDistributedHashSet<T> : IEnumerable<T>
    {
    }
}
