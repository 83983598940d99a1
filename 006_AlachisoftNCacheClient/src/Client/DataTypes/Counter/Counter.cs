using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.Client.DataTypes.Counter
{
    /// <summary>A distributed counter of the cache, as data types are reached.</summary>
    internal sealed class Counter : DistributedDataType
    {
        internal Counter(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.Counter)
        {
        }
    }
}
