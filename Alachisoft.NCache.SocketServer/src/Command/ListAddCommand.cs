/*
 * Adds the request's items to a named list in one cache call. Each item becomes a binary value
 * that keeps its flag and its request order, and the request's method, cast through int, picks the
 * operation's OpType.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Adds items at the end or the head of a list.</summary>
    internal class ListAddCommand : DataTypeCommand
    {
        protected override DataTypeResponse Execute(Caching.Cache cache, DataTypes dataTypes)
        {
            ListAddWithoutIndex add = dataTypes.listCommand.listAddWithoutIndex;
            ClusteredList<ExtendedJsonValueBase> items = new ClusteredList<ExtendedJsonValueBase>();
            foreach (CollectionItem item in add.data)
                items.Add(new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(item.data)) { Flag = item.flag });

            // The lock id and timeout come from the base command's helpers, so a request without
            // lock info goes with a null id and a zero timeout.
            ListAddWithoutIndexOperation operation = new ListAddWithoutIndexOperation(dataTypes.name, LockId(dataTypes), LockTimeout(dataTypes))
            {
                Collection = items,
                OperationType = (ListAddWithoutIndexOperation.OpType)(int)add.method
            };
            cache.ListAddWithoutIndex(operation, NewContext());
            // The client gets only a void result, with nothing read back from the list.
            return new DataTypeResponse { voidCollectionResponse = new VoidCollectionResponse(), returnType = DataTypeResponse.ReturnType.Void };
        }

        protected override string MethodName(DataTypes dataTypes) => "ListAdd";
    }
}
