using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Collections;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.DataTypes.Counter;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Caching.DataTypes.Queue;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Util;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// Creates a data type under a name, or tells whether the name holds one of the type. It
    /// creates a plain entry of the type; expiration, groups, tags and write-through of a data
    /// type are what the data-type management handler adds once the entry carries them.
    /// </summary>
    internal class CreateOrGetDataTypeCommand : DataTypeCommand
    {
        protected override DataTypeResponse Execute(Caching.Cache cache, DataTypes dataTypes)
        {
            Common.Protobuf.DataTypeManagementCommand management = dataTypes.dataTypeManagementCommand;
            DistributedDataType type = MiscUtil.ProtoDataTypeToDistributedDataType(management.type);
            CreateOrGetOperation operation = new CreateOrGetOperation(management.name, type);

            if (management.method == Common.Protobuf.DataTypeManagementCommand.Method.Create)
            {
                cache.CreateDataType(NewEntry(type), operation, NewContext());
                return new DataTypeResponse { voidCollectionResponse = new VoidCollectionResponse(), returnType = DataTypeResponse.ReturnType.Void };
            }
            return new DataTypeResponse
            {
                boolCollectionResponse = new BoolCollectionResponse { success = cache.GetDataType(operation, NewContext()) },
                returnType = DataTypeResponse.ReturnType.Bool
            };
        }

        private static DataTypeEntry NewEntry(DistributedDataType type)
        {
            switch (type)
            {
                case DistributedDataType.List: return new ListEntry(null, null);
                case DistributedDataType.Queue: return new QueueEntry(null, null);
                case DistributedDataType.Dictionary: return new DistributedDictionaryEntry(null, null);
                case DistributedDataType.HashSet: return new HashSetEntry(null, null);
                default: return new CounterEntry(0L, null, null);
            }
        }
    }
}
