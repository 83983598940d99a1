/*
 * Applies a batch of operations received from a bridge to the local cache and answers with one
 * HYBRID_BULK response. ParseCommand pulls the request id, a compression flag and the first data
 * buffer out of the protobuf command. ExecuteCommand decompresses that buffer, deserializes it
 * into a BridgeOperation array and dispatches each operation by opcode to a cache call, routing
 * collection operations through the data-type helpers. Per-operation failures are collected in a
 * hashtable that becomes the response body. A failure outside that loop, or during parsing,
 * produces an exception response instead and sets the result to Failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.DataTypes.Counter.Operations;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.Topologies.Clustered.StateTransfer.Collections;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.SocketServer.RuntimeLogging;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Serialization.Formatters;
using Exception = System.Exception;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// Command handler for hybrid bulk requests; each instance keeps its own result and response
    /// packets, while the monitor below is shared by all instances.
    /// </summary>
    internal class HybridBulkCommand : CommandBase
    {
        /// <summary>
        /// Set to OperationResult.Failure on a parse failure or a batch-level failure; failures of
        /// single operations inside the loop do not change it.
        /// </summary>
        private OperationResult _getResult;

        /// <summary>
        /// Static, so every instance shares this one monitor; it only receives counts, and gets its
        /// logger, when DebugAnalysis.EnableDetailLogging is on.
        /// </summary>
        private static BridgeOperationMonitor s_monitor = new BridgeOperationMonitor();

        /// <summary>
        /// Carries what ParseCommand reads from the protobuf command into the rest of
        /// ExecuteCommand.
        /// </summary>
        struct CommandInfo
        {
            public string RequestId;
            /// <summary>
            /// Passed together with buffer to CompressionUtil.Decompress.
            /// </summary>
            public BitSet Flag;
            /// <summary>
            /// Only the first element of the command's data list ends up here.
            /// </summary>
            public byte[] buffer;
        }
        internal override OperationResult OperationResult
        {
            get { return _getResult; }
        }

        public override bool CanHaveLargedata { get { return false; } }

        /// <summary>
        /// Runs in three phases: parse, apply each operation in order, and queue a response; it
        /// adds at most one packet to _serializedResponsePackets per call. The finally block writes
        /// the API log only for calls that got past parsing, because the parse catch blocks return
        /// before the second try is entered.
        /// </summary>
        public override void ExecuteCommand(ClientManager clientManager, Alachisoft.NCache.Common.Protobuf.Command command)
        {
            CommandInfo cmdInfo;

            // Declared outside the try so the finally block can pass it to the API log; it is
            // assigned before ParseCommand runs.
            int methodOverload;
            // Stays null unless the batch-level catch fires; it is then passed to the API log
            // item.
            string exceptionMessage = null;
            Stopwatch watch = new Stopwatch();
            // Filled as each operation is read, before it is applied, so the API log lists failed
            // operations as well as successful ones.
            List<string> bridgeOpCodes = new List<string>();

            // On success the watch is stopped before the response is built, so serialization time
            // is excluded; on the batch-level exception path it is still running when the finally
            // block reads Elapsed.
            watch.Start();

            try
            {
                methodOverload = command.MethodOverload;
                // Any exception here ends the call before any cache access.
                cmdInfo = ParseCommand(command, clientManager);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Out-of-range errors are logged when error logging is enabled; apart from that
                // they are handled exactly like the general catch below.
                if (SocketServer.Logger.IsErrorLogsEnabled)
                {
                    SocketServer.Logger.NCacheLog.Error("HybridBulk", "command: " + command + " Error" + ex);
                }

                _getResult = OperationResult.Failure;
                // When immatureId equals "-2" no exception response is queued, so nothing is sent
                // back for this request.
                if (!immatureId.Equals("-2"))
                {
                    ResponseOptions exceptOptions = new ResponseOptions
                    {
                        Exception = ex,
                        RequestId = command.requestID,
                        CommandId = command.commandID
                    };
                    _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(exceptOptions));
                }
                return;
            }
            catch (Exception exc)
            {
                // Same handling as the catch above, without logging.
                _getResult = OperationResult.Failure;
                if (!immatureId.Equals("-2"))
                {
                    ResponseOptions exceptOptions = new ResponseOptions
                    {
                        Exception = exc,
                        RequestId = command.requestID,
                        CommandId = command.commandID
                    };
                    _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(exceptOptions));
                }
                return;
            }

            try
            {

                // Maps each failed BridgeOperation to its exception; it is the only payload of the
                // success response, so an empty table means every operation either succeeded or
                // had its failure ignored.
                Hashtable exceptionHashTable = new Hashtable();
                // Later steps read nCache.Cache directly, so any failure from a client executor
                // that is not an NCache ends up in the batch-level catch.
                NCache nCache = clientManager.CmdExecuter as NCache;

                byte[] bufferDecompressed = CompressionUtil.Decompress(cmdInfo.buffer, cmdInfo.Flag);

                // If the payload does not deserialize to a BridgeOperation array, bridgeOprs is
                // null, the loop is skipped, and a response with an empty exception table is still
                // queued.
                BridgeOperation[] bridgeOprs = CompactBinaryFormatter.FromByteBuffer(bufferDecompressed, null, new SeralizationHelper()) as BridgeOperation[];

                if (bridgeOprs != null)
                {
                    // The received counters are raised by the whole batch length before anything
                    // is applied, so they also count operations that later fail.
                    StatisticCounter perfCounter = nCache.Cache.Context.PerfStatsColl;

                    if (perfCounter != null)
                    {
                        perfCounter.IncrementBridgeOperationsReceived(bridgeOprs.Length);
                        perfCounter.IncrementBridgeOperationsReceivedPerSec(bridgeOprs.Length);
                    }


                    // These locals are shared across loop iterations; each case overwrites what it
                    // uses.
                    object key;

                    CacheEntry entry = null;

                    string group = null;
                    string subGroup = null;
                    string groupType = null;

                    // Declared outside the loop's try so the catch can still refer to the
                    // operation that failed.
                    BridgeOperation bridgeOperation = null;


                    if (SocketServer.Logger.IsDetailedLogsEnabled)
                    {
                        SocketServer.Logger.NCacheLog.CriticalInfo("Bridge.HybridBulkCommand", "Operations Send From Bridge: " + bridgeOprs.Length);
                    }

                    if (DebugAnalysis.EnableDetailLogging)
                    {
                        // The shared monitor takes the logger of the first cache that reaches this
                        // point and keeps it afterwards.
                        if (s_monitor._logger == null)
                        {
                            s_monitor._logger = nCache.Cache.NCacheLog;
                        }
                    }

                    // Operations are applied strictly in array order, each inside its own try, so
                    // one failing operation does not stop the ones after it.
                    for (int opIndex = 0; opIndex < bridgeOprs.Length; opIndex++)
                    {
                        try
                        {
                            bridgeOperation = bridgeOprs[opIndex];
                            bridgeOpCodes.Add(bridgeOperation.OpCode.ToString());

                            if (DebugAnalysis.EnableDetailLogging)
                            {
                                // The activity monitor is keyed by cache name plus the client's
                                // UniqueCacheID plus " OnTarget", so each cache and client pair
                                // gets its own monitor.
                                BridgeActivityMonitor.GetBridgeMonitor(nCache.Cache.Name + clientManager.UniqueCacheID + " OnTarget")
                                    .NodeActivity(bridgeOperation.Key, bridgeOperation);
                            }

                            if (SocketServer.Logger.IsDetailedLogsEnabled)
                            {
                                SocketServer.Logger.NCacheLog.CriticalInfo("Bridge.HybridBulkCommand", "Operations Send From Bridge Value: " + bridgeOperation.Key + ":" + bridgeOperation.OpCode);
                            }

                            if (bridgeOperation != null)
                            {
                                if (DebugAnalysis.EnableDetailLogging)
                                {
                                    s_monitor.IncrementBridgeOperation(bridgeOperation.OpCode);
                                }

                                // Cache calls below pass an OperationContext whose operation type
                                // is CacheInvalidation, except Get which passes none; the cases
                                // that use PopulateOperationContext also carry the bridge send
                                // time.
                                switch (bridgeOperation.OpCode)
                                {
                                    // Both opcodes are applied the same way, through Cache.Insert.
                                    case BridgeOpCodes.AddOrInsert:
                                    case BridgeOpCodes.Insert:
                                        key = bridgeOperation.Key;
                                        entry = bridgeOperation.Data as CacheEntry;
                                        UserBinaryObject userData = (UserBinaryObject)entry.Value;

                                        // The entry's actual data length is recomputed before the
                                        // value is converted and inserted.
                                        entry.UpdateActualDataLength();

                                        // Group, subgroup and type come from GroupInfo when it is
                                        // present; otherwise each is passed as null.
                                        group = entry.GroupInfo != null ? entry.GroupInfo.Group : null;
                                        subGroup = entry.GroupInfo != null ? entry.GroupInfo.SubGroup : null;
                                        groupType = entry.GroupInfo != null ? entry.GroupInfo.Type : null;

                                        // Eviction hints of other types are kept and passed to
                                        // Insert unchanged.
                                        if (entry != null && entry.EvictionHint != null)
                                        {
                                            /// Current impelmentation eliminates the ordering information
                                            /// on server, because of this tags loose the meaning.
                                            if (entry.EvictionHint is TimestampHint || entry.EvictionHint is CounterHint)
                                                entry.EvictionHint = null;
                                        }

                                        // GetCacheData converts the received value using the
                                        // entry's flag; flag.Data is then written back to
                                        // entry.Flag before Insert receives entry.Flag.
                                        BitSet flag = entry.Flag;
                                        object val = nCache.Cache.SocketServerDataService.GetCacheData(entry.Value, flag);
                                        entry.Flag.Data = flag.Data;
                                        // Insert also receives the entry's expiration hint, sync
                                        // dependency, query info, version, bridge timestamp and
                                        // notifications as they arrived.
                                        object retVal = nCache.Cache.Insert(key, val, entry.ExpirationHint, entry.SyncDependency,
                                            entry.EvictionHint, group, subGroup, entry.QueryInfo, entry.Flag, entry.Version, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation), entry.BridgeOpTimeStamp, entry.Notifications, groupType);
                                        break;
                                    case BridgeOpCodes.CreateOperation:
                                        // Creation takes the DataTypeEntry from Data plus the
                                        // operation's CollectionCreateOperation.
                                        DataTypeEntry dataTypesEntry = bridgeOperation.Data as DataTypeEntry;

                                        nCache.Cache.CreateDataType(dataTypesEntry, bridgeOperation.CollectionCreateOperation,
                                              new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation));
                                        break;
                                    case BridgeOpCodes.ClearOperation:
                                        CollectionOperation clearOperation = bridgeOperation.Data as CollectionOperation;
                                        nCache.Cache.ClearCollection(clearOperation, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation));

                                        break;
                                    // These five list opcodes share one route.
                                    // ExtractAndPerformDataTypeOperation then chooses the cache
                                    // call from the operation object's own data type and subtype,
                                    // not from the opcode.
                                    case BridgeOpCodes.ListInsert:
                                    case BridgeOpCodes.ListAddAt:
                                    case BridgeOpCodes.ListRemoveAt:
                                    case BridgeOpCodes.ListRangeRemove:
                                    case BridgeOpCodes.ListInsertRange:
                                        DataTypesOperationBase collectionOperationBase = bridgeOperation.Data as DataTypesOperationBase;
                                        ExtractAndPerformDataTypeOperation(nCache, collectionOperationBase, bridgeOperation.BridgeOpTimeStamp);

                                        break;
                                    case BridgeOpCodes.CreateAndAddUpdateState:
                                        // Applies a whole collection state carried in a
                                        // DataTransferOperation.
                                        DataTransferOperation collectionState = bridgeOperation.Data as DataTransferOperation;
                                        nCache.Cache.ApplyCollectionState(collectionState,
                                            new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation));
                                        break;
                                    case BridgeOpCodes.Remove:
                                        key = bridgeOperation.Key;
                                        BitSet bitset = null;
                                        // The bitset starts at 0 from the client's CacheFakePool;
                                        // bit 2 is set only when the operation asks for
                                        // write-behind.
                                        bitset = BitSet.CreateAndMarkInUse(clientManager.CacheFakePool, 0);
                                        if (bridgeOperation.DoWriteBehind)
                                            bitset.SetBit(2);

                                        // Removal ignores locks, and the key is cast to string, so
                                        // a non-string key throws here and is recorded in the
                                        // exception table.
                                        nCache.Cache.Remove((string)key, bitset, null, null, 0, LockAccessType.IGNORE_LOCK, null, PopulateOperationContext(bridgeOperation));
                                        break;
                                    case BridgeOpCodes.AddEvictionHint:
                                        key = bridgeOperation.Key;
                                        // An AddEvictionHint operation carries an ExpirationHint
                                        // and is applied with AddExpirationHint.
                                        ExpirationHint eviction = bridgeOperation.Data as ExpirationHint;
                                        nCache.Cache.AddExpirationHint(key, eviction, PopulateOperationContext(bridgeOperation));
                                        break;
                                    case BridgeOpCodes.AddDependency:
                                        key = bridgeOperation.Key;
                                        CacheSyncDependency dependency = bridgeOperation.Data as CacheSyncDependency;
                                        nCache.Cache.AddSyncDependency(key, dependency, PopulateOperationContext(bridgeOperation));
                                        break;
                                    case BridgeOpCodes.Get:
                                        key = bridgeOperation.Key;
                                        // The read is performed but its value is not kept.
                                        nCache.Cache.Get(key);
                                        break;
                                    case BridgeOpCodes.RegisterKeyNotificationCallback:
                                        key = bridgeOperation.Key;
                                        // Data is read as an object array, with the update
                                        // callback at index 0 and the remove callback at index 1;
                                        // either may be null after the as-casts.
                                        object[] args = bridgeOperation.Data as object[];
                                        CallbackInfo updateCallback = args[0] as CallbackInfo;
                                        CallbackInfo removeCallback = args[1] as CallbackInfo;
                                        nCache.Cache.RegisterKeyNotificationCallback((string)key, updateCallback, removeCallback, PopulateOperationContext(bridgeOperation));
                                        break;
                                    case BridgeOpCodes.UnregisterKeyNotificationCallback:
                                        key = bridgeOperation.Key;
                                        // Reuses args and the callback variables declared in the
                                        // register case, since all switch sections share one
                                        // scope.
                                        args = bridgeOperation.Data as object[];
                                        updateCallback = args[0] as CallbackInfo;
                                        removeCallback = args[1] as CallbackInfo;
                                        nCache.Cache.UnregisterKeyNotificationCallback((string)key, updateCallback, removeCallback, PopulateOperationContext(bridgeOperation));
                                        break;
                                    // This opcode and the three below only read the key; no cache
                                    // call is made, so they never add an entry to the exception
                                    // table.
                                    case BridgeOpCodes.SetVersion:
                                        key = bridgeOperation.Key;
                                        break;
                                    case BridgeOpCodes.GetVersion:
                                        key = bridgeOperation.Key;
                                        break;
                                    case BridgeOpCodes.ExecuteTask:
                                        key = bridgeOperation.Key;
                                        break;
                                    case BridgeOpCodes.CancelTask:
                                        key = bridgeOperation.Key;
                                        break;
                                    case BridgeOpCodes.OpenStream:
                                        // Each stream opcode unpacks its arguments from a typed
                                        // operation object held in Data.
                                        OpenStreamOperation open = bridgeOperation.Data as OpenStreamOperation;
                                        nCache.Cache.OpenStream(open.Key, open.LockHandle, open.Mode, open.Group, open.SubGroup, open.ExpirationHint, open.EvictionHint, PopulateOperationContext(bridgeOperation));
                                        break;
                                    case BridgeOpCodes.CloseStream:
                                        CloseStreamOperation close = bridgeOperation.Data as CloseStreamOperation;
                                        nCache.Cache.CloseStream(close.Key, close.LockHandle, PopulateOperationContext(bridgeOperation));
                                        break;
                                    case BridgeOpCodes.WriteStream:
                                        WriteToStreamOperation write = bridgeOperation.Data as WriteToStreamOperation;
                                        nCache.Cache.WriteToStream(write.Key, write.LockHandle, write.Buffer, write.SrcOffset, write.DstOffset, write.Length, PopulateOperationContext(bridgeOperation));
                                        break;

                                    // Unknown opcodes are skipped without error.
                                    default:
                                        break;
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Failed operations are counted on the shared monitor only when detail
                            // logging is enabled.
                            if (DebugAnalysis.EnableDetailLogging)
                            {
                                s_monitor.IncremenFailedtBridgeOperation(bridgeOperation.OpCode);
                            }
                            // Failures of CreateOperation and four list opcodes are dropped here;
                            // any other failure is recorded, keyed by its BridgeOperation object.
                            if (!IgnoreFailureIfCollectionOperation(bridgeOperation))
                            {
                                exceptionHashTable.Add(bridgeOperation, ex);
                            }
                        }
                    }
                }
                // Stopped before the response is built, so only parsing and applying the batch are
                // timed on this path.
                watch.Stop();
                Response resp = new Response();
                HybridBulkResponse hBulkResp = new HybridBulkResponse();
                // The response request id is the id from inside the hybrid bulk message, stored as
                // a string by ParseCommand and converted back here; commandID comes from the outer
                // command.
                resp.requestId = Convert.ToInt64(cmdInfo.RequestId);
                resp.commandID = command.commandID;
                resp.responseType = Response.Type.HYBRID_BULK;
                resp.hybridBulkResponse = hBulkResp;
                // The whole exception table, even when empty, is serialized as the response's
                // binary result.
                hBulkResp.binaryResult = CompactBinaryFormatter.ToByteBuffer(exceptionHashTable, null);

                ResponseOptions respOptions = new ResponseOptions
                {
                    Response = resp,
                    ResponseType = Response.Type.HYBRID_BULK
                };
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(respOptions));
            }
            catch (Exception exc)
            {
                // Reached for failures outside the per-operation try, such as decompression,
                // deserialization or response building; unlike the parse catches, it always queues
                // an exception response, whatever the value of immatureId.
                exceptionMessage = exc.ToString();
                _getResult = OperationResult.Failure;

                ResponseOptions exceptOptions = new ResponseOptions
                {
                    Exception = exc,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                };

                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(exceptOptions));
                return;
            }
            finally
            {
                TimeSpan executionDuration = watch.Elapsed;
                try
                {

                    // The API log step runs only when the manager exists and logging is enabled.
                    if (APILogManager.APILogManger != null)
                    {
                        if (APILogManager.EnableLogging)
                        {
                            APILogItemBuilder log = new APILogItemBuilder("add".ToLower());
                            log.GeneratHybridBulkAPILogItem(bridgeOpCodes, cmdInfo.Flag != null, methodOverload, exceptionMessage, executionDuration, clientManager.ClientID,
                                clientManager.ClientSocketId.ToString());
                        }
                    }
                }

                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds a context with operation type CacheInvalidation and the operation's
        /// BridgeOpTimeStamp as BridgeOpSentTime; the remove, hint, dependency, callback and stream
        /// cases use it.
        /// </summary>
        OperationContext PopulateOperationContext(BridgeOperation operation)
        {
            OperationContext operationContext = new OperationContext();
            operationContext.Add(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation);
            operationContext.Add(OperationContextFieldName.BridgeOpSentTime, operation.BridgeOpTimeStamp);
            return operationContext;
        }

        /// <summary>
        /// Reads only the hybridBulkCommand part of the protobuf command; exceptions thrown here
        /// are handled by the parse catch blocks in ExecuteCommand.
        /// </summary>
        private CommandInfo ParseCommand(Alachisoft.NCache.Common.Protobuf.Command command, ClientManager clientManager)
        {
            CommandInfo commandInfo = new CommandInfo();

            Alachisoft.NCache.Common.Protobuf.HybridBulkCommand cmd = command.hybridBulkCommand;

            BitSet flag = new BitSet();
            // The flag is cast to byte, which in the default unchecked context keeps only its low
            // 8 bits; for example 0x1FF becomes 0xFF.
            flag.Data = (byte)cmd.flag;
            commandInfo.Flag = flag;

            commandInfo.RequestId = cmd.requestId.ToString();

            // Only the first buffer is used; an empty data list makes this indexer throw, which
            // ends the call through the parse catch blocks.
            commandInfo.buffer = cmd.data[0];
            return commandInfo;
        }

        /// <summary>
        /// Dispatches on the operation's DistributedDataType; an unsupported type throws
        /// NotImplementedException, which the loop in ExecuteCommand catches and records for that
        /// single operation. The bridge timestamp is forwarded only to dictionary operations.
        /// </summary>
        private void ExtractAndPerformDataTypeOperation(NCache nCache, DataTypesOperationBase dataTypeOperation, Nullable<DateTime> bridgeOpTimeStamp)
        {
            switch (dataTypeOperation.Type)
            {
                case DistributedDataType.List:
                    PerformListOperation(nCache, dataTypeOperation as ListOperationBase);
                    break;
                case DistributedDataType.Dictionary:
                    PerformDictionaryOperation(nCache, dataTypeOperation as DictionaryOperationBase, bridgeOpTimeStamp);
                    break;
                case DistributedDataType.Queue:
                    PerformQueueOperation(nCache, dataTypeOperation as QueueOperationBase);
                    break;
                case DistributedDataType.HashSet:
                    PerformHashSetOperation(nCache, dataTypeOperation as HashSetOperationBase);
                    break;
                case DistributedDataType.Counter:
                    PerformCounterOperation(nCache, dataTypeOperation as CounterOperationBase);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Maps each list subtype to its cache call, casting with as. ListInsertRange also arrives
        /// here but is not in the ignore list, so its failures are reported while those of the
        /// other four list opcodes are not.
        /// </summary>
        private void PerformListOperation(NCache nCache, ListOperationBase listOperation)
        {
            OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation);
            switch (listOperation.ListOperationBaseType)
            {
                case ListOperationType.ListAdd:
                    nCache.Cache.ListAddWithoutIndex(listOperation as ListAddWithoutIndexOperation, operationContext);
                    break;
                case ListOperationType.ListAddAt:
                    nCache.Cache.ListAddWithPivot(listOperation as ListAddWithPivotOperation, operationContext);
                    break;
                case ListOperationType.ListRemove:
                    nCache.Cache.ListRemoveWithoutIndex(listOperation as ListRemoveWithoutIndexOperation, operationContext);
                    break;
                case ListOperationType.ListRemoveAt:
                    nCache.Cache.ListRemoveWithIndex(listOperation as ListRemoveWithIndexOperation, operationContext);
                    break;
                case ListOperationType.ListInsertAt:
                    nCache.Cache.ListInsertWithIndex(listOperation as ListInsertWithIndexOperation, operationContext);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Dictionary operations are the only data-type operations here whose context carries
        /// BridgeOpSentTime, added next to the CacheInvalidation type.
        /// </summary>
        private void PerformDictionaryOperation(NCache nCache, DictionaryOperationBase dictionaryOperation, Nullable<DateTime> bridgeOpTimeStamp)
        {
            OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation);
            operationContext.Add(OperationContextFieldName.BridgeOpSentTime, bridgeOpTimeStamp);
            switch (dictionaryOperation.DictionaryOperationBaseType)
            {
                case DictionaryOperationType.DictionaryAdd:
                    nCache.Cache.DictionaryAdd(dictionaryOperation as DictionaryAddOperation, operationContext);
                    break;
                case DictionaryOperationType.DictionaryRemove:
                    nCache.Cache.DictionaryRemove(dictionaryOperation as DictionaryRemoveOperation, operationContext);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Supports only enqueue and dequeue; any other queue subtype throws
        /// NotImplementedException.
        /// </summary>
        private void PerformQueueOperation(NCache nCache, QueueOperationBase queueOperation)
        {
            OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation);
            switch (queueOperation.QueueOperationBaseType)
            {
                case QueueOperationType.Dequeue:
                    nCache.Cache.QueueDequeue(queueOperation as QueueDequeueOperation, operationContext);
                    break;
                case QueueOperationType.Enqueue:
                    nCache.Cache.QueueEnqueue(queueOperation as QueueEnqueueOperation, operationContext);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
        /// <summary>
        /// Supports only add and remove; any other hash set subtype throws NotImplementedException.
        /// </summary>
        private void PerformHashSetOperation(NCache nCache, HashSetOperationBase hashSet)
        {
            OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation);
            switch (hashSet.HashSetOperationBaseType)
            {
                case HashSetOperationType.HashSetAdd:
                    nCache.Cache.HashSetAdd(hashSet as HashSetAddOperation, operationContext);
                    break;
                case HashSetOperationType.HashSetRemove:
                    nCache.Cache.HashSetRemove(hashSet as HashSetRemoveOperation, operationContext);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// No subtype switch here: the whole operation goes to CounterOperations, and an object
        /// that is not a CounterOperation is passed as null.
        /// </summary>
        private void PerformCounterOperation(NCache nCache, CounterOperationBase counterOperationBase)
        {
            CounterOperation counterOperation = counterOperationBase as CounterOperation;
            OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheInvalidation);
            nCache.Cache.CounterOperations(counterOperation, operationContext);

        }

        /// <summary>
        /// Returns true for CreateOperation, ListInsert, ListAddAt, ListRangeRemove and
        /// ListRemoveAt. For example, a failing ListAddAt returns true and is left out of the
        /// table, while a failing ClearOperation or ListInsertRange returns false and is recorded.
        /// </summary>
        private bool IgnoreFailureIfCollectionOperation(BridgeOperation bridgeOperation)
        {
            if (bridgeOperation.OpCode == BridgeOpCodes.CreateOperation
                                        || bridgeOperation.OpCode == BridgeOpCodes.ListInsert
                                        || bridgeOperation.OpCode == BridgeOpCodes.ListAddAt
                                        || bridgeOperation.OpCode == BridgeOpCodes.ListRangeRemove
                                        || bridgeOperation.OpCode == BridgeOpCodes.ListRemoveAt)
            {
                return true;
            }
            return false;
        }
    }
}
