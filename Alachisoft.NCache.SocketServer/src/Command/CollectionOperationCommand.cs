/*
 * Runs a client's Clear, Count or GetChunk request against an existing distributed list, queue,
 * hash set or dictionary. ExecuteCommand reads the name, lock id and lock timeout from the
 * protobuf command and wraps them in a CollectionOperation. It then switches on the operation type
 * to make the matching cache call. Each branch builds a DataTypeResponse, which is stamped with
 * the request and command ids, serialized and appended to _serializedResponsePackets. A thrown
 * exception queues an exception reply with the same ids instead. The finally block passes the
 * elapsed time, the exception text and the values kept in fields to the API logger when logging is
 * enabled, and any logger error is swallowed.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Protobuf;
using Exception = System.Exception;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.SocketServer.RuntimeLogging;
using Alachisoft.NCache.SocketServer.Statistics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Responses;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.JSON;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// Runs Clear, Count and GetChunk on an existing collection. The result and chunk reply are
    /// kept in fields so the logging in finally can include them.
    /// </summary>
    internal class CollectionOperationCommand : CommandBase
    {
        /// <summary>
        /// The collection sub-message of the current request. It is assigned only when the executor
        /// is an NCache.
        /// </summary>
        private Common.Protobuf.CollectionCommand _command;
        /// <summary>
        /// The chunk reply. It is passed to the logger whatever the operation, so for Clear and
        /// Count the logger receives this field's current value.
        /// </summary>
        private Common.Protobuf.CollectionGetChunkResponse finalRespose;
        /// <summary>
        /// Read again in finally, where it supplies the first half of the log name.
        /// </summary>
        private DistributedDataType _dataType;
        /// <summary>
        /// Read in finally for the second half of the log name.
        /// </summary>
        private CollectionOperation _operation;
        private int result;

        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            // Started before anything else, so the time also covers reading the request.
            Stopwatch _stopWatch = new Stopwatch();
            _stopWatch.Start();
            String exception = null;
            // The as-cast yields null when the executor is not an NCache. In that case the try
            // body queues no reply.
            NCache nCache = clientManager.CmdExecuter as NCache;
            try
            {
                if(nCache != null)
                {
                    _command = command.dataTypes.collectionCommand;
                    var name = command.dataTypes.name;
                    var lockId = command.dataTypes.lockInfo.lockId;
                    // The lock timeout arrives as ticks of 100 ns. For example, 10,000,000 means
                    // one second.
                    var lockTimeout = new TimeSpan(command.dataTypes.lockInfo.lockTimeout);

                    // A second cast of the same executor. It refers to the same object as nCache
                    // and is the variable the cache calls use.
                    NCache _nCache = clientManager.CmdExecuter as NCache;
                    // Marks the context as a plain cache operation. It is shared by every cache
                    // call in the switch below.
                    OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, Caching.OperationContextOperationType.CacheOperation);

                    operationContext.Add(OperationContextFieldName.UpdateIndex, true); // add it for add operation only

                    // The converted type decides which chunk operation is built and which log
                    // prefix is used.
                    _dataType = MiscUtil.ProtoCollectionTypeToDistributedDataType(_command.type);


                    // Converted by numeric value, so the protobuf method enum and
                    // CollectionOperation.OpType must keep the same numbering.
                    var method = (CollectionOperation.OpType)Enum.ToObject(typeof(CollectionOperation.OpType), (int)_command.method);
                    // This carries the name, type, lock id and timeout into the Clear and Count
                    // cache calls. GetChunk builds its own operation from the same values.
                    _operation = new CollectionOperation(name, _dataType, lockId, lockTimeout) { OperationType = method};


                    // Each handled operation case assigns this before the reply is built.
                    Common.Protobuf.DataTypeResponse response = null;
                    

                    switch (_operation.OperationType)
                    {
                        case CollectionOperation.OpType.Clear:
                            
                            // Clear returns nothing, so a void reply with return type Void is all
                            // that goes back.
                            _nCache.Cache.ClearCollection(_operation, operationContext);
                            Common.Protobuf.VoidCollectionResponse voidResponse = new Common.Protobuf.VoidCollectionResponse();

                            response = new Common.Protobuf.DataTypeResponse()
                            {
                                voidCollectionResponse = voidResponse,
                                returnType = Common.Protobuf.DataTypeResponse.ReturnType.Void
                            };
                            break;

                        case CollectionOperation.OpType.Count:
                            
                            // Stored in a field so the log can record the count. For other
                            // operations it stays at its previous value, 0 on a new instance.
                            result = _nCache.Cache.GetCollectionCount(_operation, operationContext);

                            // The count is wrapped in an int reply tagged CollectionCount so the
                            // client knows how to read it.
                            Common.Protobuf.IntCollectionResponse collectionCountResponse = new Common.Protobuf.IntCollectionResponse()
                            {
                                value = result
                            };

                             response = new Common.Protobuf.DataTypeResponse()
                            {
                                intCollectionResponse = collectionCountResponse,
                                returnType = Common.Protobuf.DataTypeResponse.ReturnType.CollectionCount
                            };
                            break;

                        case CollectionOperation.OpType.GetChunk:

                            // Assigned only for GetChunk. For the other operations the log
                            // receives whatever the field already holds.
                            finalRespose = new Common.Protobuf.CollectionGetChunkResponse();

                            // Assigned by the type switch below with the same name, lock and
                            // method as the outer operation.
                            GetCollectionChunkOperation operation = null;

                            // Dictionaries need a chunk operation that also carries the key/value
                            // enumeration filter. Lists, queues and sets share the plain one.
                            switch (_operation.Type)
                            {
                                case DistributedDataType.List:
                                case DistributedDataType.Queue:
                                case DistributedDataType.HashSet:
                                    // The plain chunk operation carries only index and version,
                                    // with no filter.
                                    operation = new GetCollectionChunkOperation(name, _dataType, lockId, lockTimeout)
                                    { OperationType = method };
                                    break;

                                case DistributedDataType.Dictionary:
                                    // The filter is converted from the request, so the cache can
                                    // apply it to the dictionary's key/value enumeration.
                                    operation = new GetDictionaryChunkOperation(name, _dataType, lockId, lockTimeout)
                                    {
                                        OperationType = method,
                                        Filter = MiscUtil.GetKeyValuePairedEnumerationFilter(_command.collectionGetChunk
                                            .keyValuePairedEnumerationFilter)
                                    };
                                    break;
                            }
                            // The reply below returns nextIndex and version. Those are the values
                            // a client can send here to continue reading.
                            operation.Index = _command.collectionGetChunk.index;
                            operation.Version = _command.collectionGetChunk.version;

                            // The cache fills this reply with the items, the next index, the
                            // last-chunk flag and the version.
                            GetCollectionChunkResponseBase chunkResponse = _nCache.Cache.GetCollectionChunk(operation, operationContext);

                            // The runtime type of the response decides the reply shape. A plain
                            // chunk carries values only, and a paired chunk carries key and value.
                            if (chunkResponse is GetCollectionChunkResponse collectionChunk)
                            {
                                // For each value, the flag is copied only when the item is a
                                // BinaryJsonValue. Any other item type sends a null flag.
                                foreach (ExtendedJsonValueBase item in collectionChunk.DataChunk)
                                {
                                    Common.Protobuf.CollectionItem columnList = new Common.Protobuf.CollectionItem { flag = (item as BinaryJsonValue)?.Flag };
                                    // The value's binary form is taken as a UserBinaryObject,
                                    // whose DataList pieces become the item's data.
                                    UserBinaryObject ubObject = item.ToUserBinaryObject();

                                    columnList.data.AddRange(ubObject.DataList);

                                    finalRespose.data.Add(columnList);
                                }
                            }
                            else if (chunkResponse is GetPairedCollectionChunkResponse pairedChunk)
                            {
                                // Each pair becomes one item that carries its key, its flag and
                                // its value's data.
                                foreach (KeyValuePair<string, ExtendedJsonValueBase> pair in pairedChunk.DataChunk)
                                {
                                    Common.Protobuf.CollectionItem columnList = new Common.Protobuf.CollectionItem();
                                    UserBinaryObject ubObject = null;

                                    // A null value becomes an empty binary object, so the entry is
                                    // still sent with its key.
                                    if (pair.Value != null)
                                        ubObject = pair.Value.ToUserBinaryObject();
                                    else
                                        ubObject = UserBinaryObject.CreateUserBinaryObject(new byte[0], null);

                                    columnList.key = pair.Key;
                                    // A null value fails the as-cast, so the flag is null. Its
                                    // data is the empty object's single empty byte array.
                                    columnList.flag = (pair.Value as BinaryJsonValue)?.Flag;
                                    columnList.data.AddRange(ubObject.DataList);

                                    finalRespose.data.Add(columnList);
                                }
                            }

                            // These three fields are copied whatever the response's runtime type,
                            // so a reply with no items still reports position, completion and
                            // version.
                            finalRespose.nextIndex = chunkResponse.NextIndex;
                            finalRespose.isLastChunk = chunkResponse.IsLastChunk;
                            finalRespose.version = chunkResponse.Version;
                            // Tells the client which kind of collection the chunk belongs to.
                            finalRespose.itemType = MiscUtil.DistributedDataTypeToItemType(_dataType);

                            response = new Common.Protobuf.DataTypeResponse()
                            {
                                collectionGetChunkResponse = finalRespose,
                                returnType = Common.Protobuf.DataTypeResponse.ReturnType.CollectionGetChunkResult
                            };
                            break;

                    }

                    // Stopped before the reply is built. On failure the timer keeps running until
                    // finally reads it.
                    _stopWatch.Stop();
                    
                    // Stamps the request and command ids on the reply, so the client can match it
                    // to its request.
                    Common.Util.ResponseHelper.SetResponse(response, command.requestID, command.commandID);

                    // Marked as a data-structure operation, the same response type the other
                    // collection commands use.
                    ResponseOptions responseOptions = new ResponseOptions
                    {
                        Response = response,
                        CommandId = command.commandID,
                        RequestId = command.requestID,
                        ResponseType = Common.Protobuf.Response.Type.DATA_STRUCTURE_OPERATION
                    };

                    // Only the serialized packet is queued here. Sending it is left to the caller
                    // of ExecuteCommand.
                    _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(responseOptions));
                }
            }
            catch(Exception e)
            {
                // The full exception text, including the stack trace, is kept for the log entry in
                // finally.
                exception = e.ToString();
                ResponseOptions responseOptions = new ResponseOptions
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                };
                // The exception reply uses the same request and command ids as a normal reply
                // would.
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(responseOptions));
            }
            finally
            {
                // Read once here, so the logged time is the same value whether or not logging
                // succeeds.
                TimeSpan span = _stopWatch.Elapsed;
                try
                {

                    // Logging runs only when a log manager exists and logging is enabled. The
                    // outer catch keeps a logging failure from disturbing the reply already
                    // queued.
                    if (APILogManager.APILogManger != null && APILogManager.EnableLogging)
                    {
                        string methodOperation = null;

                        // The log name is the type followed by the operation, all lowercase. A
                        // list GetChunk logs as "listgetchunk".
                        switch (_dataType)
                        {
                            // A type not listed leaves the prefix null. C# string concatenation
                            // treats null as empty, so a Clear on such a type logs as "clear".
                            case DistributedDataType.Counter:
                                methodOperation = "Counter".ToLower();
                                break;
                            case DistributedDataType.Dictionary:
                                methodOperation = "Dictionary".ToLower();
                                break;
                            case DistributedDataType.List:
                                methodOperation = "List".ToLower();
                                break;
                            case DistributedDataType.Queue:
                                methodOperation = "Queue".ToLower();
                                break;
                            case DistributedDataType.HashSet:
                                methodOperation = "HashSet".ToLower();
                                break;
                        }
                        // Appends the lowercase operation name. For example, a dictionary Count
                        // becomes "dictionary" + "count" = "dictionarycount".
                        switch (_operation.OperationType)
                        {
                            case CollectionOperation.OpType.Clear:
                                methodOperation += "Clear".ToLower();
                                break;
                            case CollectionOperation.OpType.Count:
                                methodOperation += "Count".ToLower();
                                break;
                            case CollectionOperation.OpType.GetChunk:
                                methodOperation += "GetChunk".ToLower();
                                break;
                        }


                        // The builder is named by the combined type and operation string.
                        APILogItemBuilder logItem = new APILogItemBuilder(methodOperation);

                        // The chunk reply and the count are both passed. Only the one matching the
                        // operation reflects this request.
                        logItem.GenerateCollectionOperationAPILogItem(command.dataTypes.name, finalRespose, result
                            , span, clientManager.ClientID, clientManager.ClientIP, exception, command.MethodOverload);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns an empty parameter string. Only the command name is reported.
        /// </summary>
        public override string GetCommandParameters(out string commandName)
        {
            // Nothing is ever appended, so the returned parameter string is always empty.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The reported name is fixed, whatever the collection type or operation.
            commandName = "DistributedList.CollectionOperation";
            return sb.ToString();
        }
    }
}
