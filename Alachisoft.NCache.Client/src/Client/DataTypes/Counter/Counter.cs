using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.Client.DataTypes.Counter
{
    /// <summary>A distributed counter of the cache, as data types are reached.</summary>
    internal sealed class Counter : DistributedDataType, ICounter
    {
        internal Counter(Cache cache, string key) : base(cache, key, DataTypeManagementCommand.Type.Counter)
        {
        }

        /// <summary>The counter's value now, read from its item.</summary>
        public long Value
        {
            get
            {
                ValueResponse value = Cache.Send(new Command { toolsCommand = new ToolsCommand { type = ToolsCommand.Type.GET_CACHE_ITEM, key = Key } }).value;
                return System.BitConverter.ToInt64(ValueSerializer.Join(value.data), 0);
            }
        }
    }
}
