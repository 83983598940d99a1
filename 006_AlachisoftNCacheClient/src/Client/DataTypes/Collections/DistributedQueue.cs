using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.Client.DataTypes.Collections
{
    /// <summary>A distributed queue of the cache; its count and clear are those all data types share.</summary>
    internal sealed class DistributedQueue<T> : DistributedDataType
    {
        internal DistributedQueue(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.Queue)
        {
        }
    }

    /// <summary>A distributed set of the cache; its count and clear are those all data types share.</summary>
    internal sealed class DistributedHashSet<T> : DistributedDataType
    {
        internal DistributedHashSet(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.HashSet)
        {
        }
    }
}
