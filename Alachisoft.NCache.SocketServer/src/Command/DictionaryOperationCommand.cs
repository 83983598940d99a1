/*
 * Carries out a client's call on a named dictionary in the cache. ADD builds a key-to-value map
 * from the request, GET returns the values of the asked keys, and any other type is run as a
 * remove of one key. Each call passes the request's lock id and timeout and the data-type context
 * from the base command. The response's return type tells the client which field holds the result:
 * nothing for add, the values for get, and a count for remove.
 */
using System.Collections.Generic;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Adds, gets and removes the entries of a dictionary.</summary>
    internal class DictionaryOperationCommand : DataTypeCommand
    {
        protected override DataTypeResponse Execute(Caching.Cache cache, DataTypes dataTypes)
        {
            Common.Protobuf.DictionaryCommand command = dataTypes.dictionaryCommand;
            string name = dataTypes.name;
            switch (command.type)
            {
                case Common.Protobuf.DictionaryCommand.Type.DICTIONARY_ADD:
                    HashVector<string, ExtendedJsonValueBase> pairs = new HashVector<string, ExtendedJsonValueBase>();
                    // keys and values are parallel lists matched by index. values needs at least
                    // as many entries as keys, or the index fails and the call ends in an
                    // exception response.
                    for (int i = 0; i < command.dictionaryAdd.keys.Count; i++)
                        pairs[command.dictionaryAdd.keys[i]] = new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(command.dictionaryAdd.values[i].data)) { Flag = command.dictionaryAdd.values[i].flag };
                    // The request's operation type is cast through int, so its numbers must line
                    // up with DictionaryAddOperation.OpType.
                    cache.DictionaryAdd(new DictionaryAddOperation(name, LockId(dataTypes), LockTimeout(dataTypes))
                    {
                        Collection = pairs,
                        OperationType = (DictionaryAddOperation.OpType)(int)command.dictionaryAdd.operationType
                    }, NewContext());
                    return new DataTypeResponse { voidCollectionResponse = new VoidCollectionResponse(), returnType = DataTypeResponse.ReturnType.Void };

                case Common.Protobuf.DictionaryCommand.Type.DICTIONARY_GET:
                    // Asks only for the keys listed in the request's collection.
                    ICollection<ExtendedJsonValueBase> values = cache.DictionaryGet(new DictionaryGetOperation(name, LockId(dataTypes), LockTimeout(dataTypes))
                    {
                        Collection = new ClusteredList<string>(command.dictionaryGet.collection)
                    }, NewContext());
                    DataTypeResponse response = new DataTypeResponse { returnType = DataTypeResponse.ReturnType.Values };
                    // A null result from the cache gives an empty values list.
                    if (values != null)
                        foreach (ExtendedJsonValueBase value in values)
                        {
                            // A null value, or one that is not a BinaryJsonValue, leaves the flag
                            // null.
                            CollectionItem item = new CollectionItem { flag = (value as BinaryJsonValue)?.Flag };
                            // A null value is still added as an item without data, so the reply
                            // holds one item per result.
                            if (value != null) item.data.AddRange(value.ToUserBinaryObject().DataList);
                            response.values.Add(item);
                        }
                    return response;

                // Every type besides add and get is run as a remove, and the remove operation type
                // is cast through int like the add's.
                default:
                    int removed = cache.DictionaryRemove(new DictionaryRemoveOperation(name, LockId(dataTypes), LockTimeout(dataTypes))
                    {
                        Collection = new ClusteredList<string> { command.dictionaryRemove.key },
                        OperationType = (DictionaryRemoveOperation.OpType)(int)command.dictionaryRemove.operationType
                    }, NewContext());
                    // The number returned by the cache's remove call goes back as the integer
                    // result.
                    return new DataTypeResponse { intCollectionResponse = new IntCollectionResponse { value = removed }, returnType = DataTypeResponse.ReturnType.IntCollection };
            }
        }

        protected override string MethodName(DataTypes dataTypes)
        {
            // Follows Execute's switch, so the log names the operation that actually ran, with any
            // other type logged as DictionaryRemove.
            switch (dataTypes.dictionaryCommand.type)
            {
                case Common.Protobuf.DictionaryCommand.Type.DICTIONARY_ADD: return "DictionaryAdd";
                case Common.Protobuf.DictionaryCommand.Type.DICTIONARY_GET: return "DictionaryGet";
                default: return "DictionaryRemove";
            }
        }
    }
}
