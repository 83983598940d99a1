using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.Client.DataTypes.Collections
{
    /// <summary>A distributed queue of the cache; its count and clear are those all data types share.</summary>
    internal sealed class DistributedQueue<T> : DistributedDataType, IDistributedQueue<T>
    {
        internal DistributedQueue(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.Queue)
        {
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (CollectionItem item in Items())
                yield return FromItem<T>(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A distributed set of the cache; its count and clear are those all data types share.</summary>
    internal sealed class DistributedHashSet<T> : DistributedDataType, IDistributedHashSet<T>
    {
        internal DistributedHashSet(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.HashSet)
        {
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (CollectionItem item in Items())
                yield return FromItem<T>(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
