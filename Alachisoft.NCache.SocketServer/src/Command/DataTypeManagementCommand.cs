/*
 * Handles a socket-server request that either creates a distributed data structure (list, queue,
 * dictionary, hash set or counter) or looks one up, then queues a serialized response for the
 * client. ExecuteCommand reads the protobuf command and picks the create or get path from its
 * method field. On create it hands off to CreateDataType, which builds expiration, eviction,
 * group, tag and query metadata into instance fields, constructs a typed entry, stamps it via
 * SetDataTypeEntry and calls the cache. The get path passes read-through options to the cache and
 * returns its boolean result. Failures become an exception response, and the finally block logs
 * timing from the same instance fields.
 */
using System.Collections;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Caching.EvictionPolicies;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.Runtime;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Util;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataTypes;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.SocketServer.RuntimeLogging;
using Alachisoft.NCache.Caching.DataTypes.List;
using Alachisoft.NCache.Caching.DataTypes.Queue;
using Alachisoft.NCache.Caching.DataTypes.Counter;
using Alachisoft.NCache.Caching.Collections;
using Alachisoft.NCache.Common.Collections.Operations;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// Holds per-request state in its fields: CreateDataType and the get path fill them, and the
    /// logging in ExecuteCommand's finally block reads them back.
    /// </summary>
    internal class DataTypeManagementCommand : CommandBase
    {
        /// <summary>
        /// Set at the start of ExecuteCommand. The create path and the logging both read the
        /// method, type, attributes and query info from it.
        /// </summary>
        private Common.Protobuf.DataTypeManagementCommand _command;
        /// <summary>
        /// Built in CreateDataType from the command attributes and passed to the entry's
        /// constructor. SetDataTypeEntry rejects either hint whose runtime type is not marked
        /// serializable.
        /// </summary>
        protected ExpirationHint expirationHint;
        /// <summary>
        /// Priority-based hint built from the client's requested item priority.
        /// </summary>
        protected EvictionHint evictionHint;
        private Hashtable tagHashtable = null;
        private Hashtable namedTagHashtable = null;
        /// <summary>
        /// Keyed by "tag-info" and "named-tag-info". It is attached to the entry as its QueryInfo
        /// and also passed to the API log.
        /// </summary>
        private Hashtable queryInfo = null;
        /// <summary>
        /// Empty strings from the command become null, so group info is attached only when a
        /// non-empty group name was sent.
        /// </summary>
        private String group;
        private String subGroup;
        private String resyncProviderName = null;
        /// <summary>
        /// Set only on the create path and read again when the create is logged.
        /// </summary>
        private WriteThruOptions writeThruOption;
        /// <summary>
        /// Passed to the constructor only for a counter, but copied onto every create operation and
        /// into the log.
        /// </summary>
        private long initialValue = 0;
        /// <summary>
        /// Set only on the get path, for its log entry.
        /// </summary>
        private ReadThruOptions readThruOption;


        /// <summary>
        /// Fills shared metadata on a freshly constructed entry: it validates the hints, then sets
        /// group info, version, data size, resync provider and query info. A null entry returns at
        /// once, before any checks.
        /// </summary>
        private void SetDataTypeEntry(DataTypeEntry DataTypeEntry, OperationContext operationContext)
        {
            if (DataTypeEntry is null)
                return;

            // Throws ArgumentException, which aborts the create; ExecuteCommand turns it into an
            // exception response.
            if (expirationHint != null && !expirationHint.GetType().IsSerializable)
                throw new ArgumentException("Expiration Hint is not serializable");

            if (evictionHint != null && !evictionHint.GetType().IsSerializable)
                throw new ArgumentException("Eviction Hint is not serializable");


            GroupInfo groupInfo = null;
            // Group info is built only when a group name is present. The subgroup may still be
            // null, and the entry is tagged with the fixed "$DataType$" value.
            if (!string.IsNullOrEmpty(group))
                groupInfo = new GroupInfo(group, subGroup, "$DataType$");

            // A version supplied in the operation context wins. Otherwise the version is the
            // milliseconds elapsed since a fixed local-time reference point, so an entry created
            // 1.5 seconds after that point gets version 1500.
            if (operationContext != null && operationContext.GetValueByField(OperationContextFieldName.ItemVersion) != null)
                DataTypeEntry.Version = (ulong)operationContext.GetValueByField(OperationContextFieldName.ItemVersion);
            else
            {
                TimeSpan t = DateTime.Now - new DateTime(2016, 1, 1, 0, 0, 0);
                DataTypeEntry.Version = (ulong)t.TotalMilliseconds;
            }
            DataTypeEntry.GroupInfo = groupInfo;
            // The size may arrive as any numeric type, and Convert.ToInt64 normalizes it. A
            // missing value leaves the entry's DataSize unchanged.
            object dataSize = operationContext.GetValueByField(OperationContextFieldName.DataSize);
            if (dataSize != null) DataTypeEntry.DataSize = Convert.ToInt64(dataSize);

            DataTypeEntry.ResyncProviderName = resyncProviderName;

            DataTypeEntry.QueryInfo = queryInfo;
        }

        /// <summary>
        /// Create path. It reads attributes into the instance fields and constructs the entry for
        /// the requested type. It stamps the entry, builds a CreateOrGetOperation with
        /// write-through options and the initial value, asks the cache to create it, and queues a
        /// void response. Cache failures propagate to ExecuteCommand's catch block.
        /// </summary>
        private void CreateDataType(ClientManager clientManager, Common.Protobuf.Command command, DistributedDataType dataType, OperationContext operationContext, NCache nCache, string name)
        {
            Common.Protobuf.DataTypeAttributes cmdDataTypeAttributes = _command.dataTypeAttributes;

            operationContext.Add(OperationContextFieldName.UpdateIndex, true); // add it for add operation only

            DataTypeEntry dataTypeEntry;

            // Without attributes, no expiration, group or query metadata is built here, and the
            // hints keep whatever values the fields already hold.
            if (cmdDataTypeAttributes != null)
            {
                string providerName = null;
                // Combines dependency, absolute and sliding expiration and the resync flag into
                // one hint, using the cache's configured expiration policy. The provider name
                // argument is always null here.
                expirationHint = ProtobufHelper.GetExpirationHintObj(null, nCache.Cache.Configuration.ExpirationPolicy,
                    cmdDataTypeAttributes.dependency, cmdDataTypeAttributes.absExpiration,
                    cmdDataTypeAttributes.sldExpiration,
                    cmdDataTypeAttributes.isResync, providerName, name);

                // The numeric priority from the wire is cast straight to CacheItemPriority.
                evictionHint = new PriorityEvictionHint((CacheItemPriority)cmdDataTypeAttributes.priority);

                // An empty resync provider name means none and is stored as null.
                resyncProviderName = (cmdDataTypeAttributes.resyncProviderName.Length == 0)
                    ? null
                    : cmdDataTypeAttributes.resyncProviderName;

                group = (cmdDataTypeAttributes.group.Length == 0) ? null : cmdDataTypeAttributes.group;
                subGroup = (cmdDataTypeAttributes.subGroup.Length == 0) ? null : cmdDataTypeAttributes.subGroup;

                // queryInfo is non-null from here on, so an entry created with attributes always
                // gets a query table, possibly an empty one.
                queryInfo = new Hashtable();

                ObjectQueryInfo objQueryInfo;

                // Encrypted query info takes precedence. Only its first element is decrypted with
                // the cache id, and the plaintext bytes are then deserialized with protobuf.
                if (_command.objectQueryInfoEncrypted != null && _command.objectQueryInfoEncrypted.Count > 0)
                {
                    var decryptedQueryInfo =
                        Alachisoft.NCache.Security.Encryption.EncryptionMgr.Decrypt(_command.objectQueryInfoEncrypted[0],
                            nCache.CacheId);

                    // Deserialize the decrypted object query info
                    using (var stream = StreamManager.GetStream())
                    {
                        stream.Write(decryptedQueryInfo, 0, decryptedQueryInfo.Length);
                        // Rewinds the stream so the deserializer reads from the start of the bytes
                        // just written.
                        stream.Position = 0;
                        objQueryInfo = ProtoBuf.Extended.Serializer.Deserialize<ObjectQueryInfo>(stream);
                    }
                }
                else
                {
                    objQueryInfo = _command.objectQueryInfo;
                }

                if (objQueryInfo != null)
                {
                    if (objQueryInfo.tagInfo != null)
                    {
                        tagHashtable = ProtobufHelper.GetHashtableFromTagInfoObj(objQueryInfo.tagInfo);
                    }

                    // Named tags are converted by a different helper depending on whether the
                    // client is a .NET client.
                    if (clientManager.IsDotNetClient)
                    {
                        if (objQueryInfo.namedTagInfo != null)
                        {
                            namedTagHashtable = ProtobufHelper.GetHashtableFromNamedTagInfoObjFromDotNet(objQueryInfo.namedTagInfo);
                        }
                    }
                    else
                    {
                        if (objQueryInfo.namedTagInfo != null)
                        {
                            namedTagHashtable = ProtobufHelper.GetHashtableFromNamedTagInfoObjFromJava(objQueryInfo.namedTagInfo);

                        }
                    }
                    if (tagHashtable != null)
                    {
                        if (queryInfo == null)
                            queryInfo = new Hashtable();
                        // Hashtable.Add throws on a duplicate key. Each key is added at most once
                        // here because queryInfo was just recreated.
                        queryInfo.Add("tag-info", tagHashtable);
                    }

                    if (namedTagHashtable != null)
                    {
                        if (queryInfo == null)
                            queryInfo = new Hashtable();
                        queryInfo.Add("named-tag-info", namedTagHashtable);
                    }
                }
            }

            // Read for every type, but only passed to CounterEntry's constructor.
            initialValue = command.dataTypes.dataTypeManagementCommand.initialValue;
            dataTypeEntry = null;
            // Each of the five handled types gets its own entry class with the same hints; only
            // the counter also takes the initial value.
            switch (dataType)
            {
                case DistributedDataType.List:
                    dataTypeEntry = new ListEntry(expirationHint, evictionHint);
                    break;
                case DistributedDataType.Queue:
                    dataTypeEntry = new QueueEntry(expirationHint, evictionHint);
                    break;
                case DistributedDataType.Dictionary:
                    dataTypeEntry = new DistributedDictionaryEntry(expirationHint, evictionHint);
                    break;
                case DistributedDataType.HashSet:
                     dataTypeEntry = new HashSetEntry(expirationHint, evictionHint);
                    break;
                case DistributedDataType.Counter:
                    dataTypeEntry = new CounterEntry(initialValue, expirationHint, evictionHint);
                    break;
            }

            // A pooled BitSet carries the client's flag, which is then copied into the entry's own
            // flag. The byte cast keeps only the low eight bits, so 0x1FF becomes 0xFF.
            var bitSet = Common.BitSet.CreateAndMarkInUse(clientManager.CacheFakePool, 0);
            bitSet.Data = (byte)command.dataTypes.dataTypeManagementCommand.flag;
            dataTypeEntry.Flag.Data = bitSet.Data;
            // Runs after construction, because the hints were already given to the constructor.
            // This adds version, group, size and query info.
            SetDataTypeEntry(dataTypeEntry, operationContext);

            // The write mode comes from the low byte of dsWriteOption, and the provider name is
            // copied to the entry on the next line.
            writeThruOption = new WriteThruOptions((WriteMode)(byte)command.dataTypes.dataTypeManagementCommand.dsWriteOption, command.dataTypes.dataTypeManagementCommand.providerName);
            dataTypeEntry.ProviderName = writeThruOption.ProviderName;
            // Assigns the same value SetDataTypeEntry already set.
            dataTypeEntry.ResyncProviderName = resyncProviderName;


            // The operation carries the structure's name and type, plus the initial value and
            // write-through options for the create.
            CreateOrGetOperation operation = new CreateOrGetOperation(command.dataTypes.dataTypeManagementCommand.name, dataType) { InitialValue = initialValue, WriteThruOptions = writeThruOption };
            
            // A callback id of -1 means no data-source item-added callback was requested, so no
            // notification is registered.
            if(cmdDataTypeAttributes != null && command.dataTypes.dataTypeManagementCommand.dataTypeAttributes.datasourceItemAddedCallbackId != -1)
            {
                Notifications notification = null;
                {
                    // Records the client id, request id and the item-added callback id (narrowed
                    // to short) on the entry, with both event data filters set to None.
                    notification = new Notifications(clientManager.ClientID, Convert.ToInt32(command.requestID), -1, -1, (short)(command.requestID.Equals("-1") ? -1 : 0), (short)command.dataTypes.dataTypeManagementCommand.dataTypeAttributes.datasourceItemAddedCallbackId, EventDataFilter.None, EventDataFilter.None, 0);
                    dataTypeEntry.Notifications = notification; //Events on data structures are only applicable on the whole data structure
                }
            }
           
            // Performs the create. If it throws, the response below is not built and
            // ExecuteCommand's catch reports the error instead.
            nCache.Cache.CreateDataType(dataTypeEntry, operation, operationContext);

            // A successful create returns no value, only a Void-typed data structure response.
            Common.Protobuf.VoidCollectionResponse getListRespose = new Common.Protobuf.VoidCollectionResponse();

            Common.Protobuf.DataTypeResponse response = new Common.Protobuf.DataTypeResponse()
            {
                voidCollectionResponse = getListRespose,
                returnType = Common.Protobuf.DataTypeResponse.ReturnType.Void
            };

            ResponseHelper.SetResponse(response, command.requestID, command.commandID);

            ResponseOptions responseOptions = new ResponseOptions
            {
                Response = response,
                CommandId = command.commandID,
                RequestId = command.requestID,
                ResponseType = Common.Protobuf.Response.Type.DATA_STRUCTURE_OPERATION
            };

            // Appended to the command's serialized response packets.
            _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(responseOptions));
        }



        /// <summary>
        /// Entry point. It routes Create to CreateDataType and any other method to a lookup, and
        /// converts exceptions into an exception response. Whatever happens, it logs the call in
        /// the finally block.
        /// </summary>
        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            // On the get path the stopwatch stops right after the cache call. On the create path
            // it keeps running, so the logged span also covers response building.
            Stopwatch _stopWatch = new Stopwatch();
            _stopWatch.Start();
            // Holds the exception text for the API log; null means the call succeeded.
            String exception = null;

            NCache nCache = clientManager.CmdExecuter as NCache;
            
            var cacheTask = nCache.Cache;

            try
            {
                if (nCache != null)
                {
                    _command = command.dataTypes.dataTypeManagementCommand;

                    OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType,
                        Caching.OperationContextOperationType.CacheOperation);

                    string dataTypeName = command.dataTypes.dataTypeManagementCommand.name;
                    // True only for Create; every other method value is handled as a get.
                    bool operationType = _command.method.Equals(Common.Protobuf.DataTypeManagementCommand.Method.Create);

                    // Maps the protobuf type enum to the cache's data type enum, used by both
                    // paths.
                    var dataType = MiscUtil.ProtoDataTypeToDistributedDataType(_command.type);

                    if (operationType)
                    {
                        CreateDataType(clientManager, command, dataType, operationContext, nCache, dataTypeName);
                    }
                    else
                    {
                        // The read mode comes from the low byte of dsReadOption. The provider name
                        // is taken from command.dataTypes, not from the management command.
                        readThruOption = new ReadThruOptions((ReadMode)(byte)command.dataTypes.dataTypeManagementCommand.dsReadOption, command.dataTypes.providerName);

                        CreateOrGetOperation operation = new CreateOrGetOperation(dataTypeName, dataType) { ReadThruOptions = readThruOption };
                        // The cache result is returned as the success flag.
                        var creation = nCache.Cache.GetDataType(operation, operationContext);
                        _stopWatch.Stop();

                        Common.Protobuf.BoolCollectionResponse getListRespose = new Common.Protobuf.BoolCollectionResponse()
                        {
                            success = creation
                        };

                        Common.Protobuf.DataTypeResponse response = new Common.Protobuf.DataTypeResponse()
                        {
                            boolCollectionResponse = getListRespose,
                            returnType = Common.Protobuf.DataTypeResponse.ReturnType.Bool
                        };

                        ResponseHelper.SetResponse(response, command.requestID, command.commandID);

                        ResponseOptions responseOptions = new ResponseOptions
                        {
                            Response = response,
                            CommandId = command.commandID,
                            RequestId = command.requestID,
                            ResponseType = Common.Protobuf.Response.Type.DATA_STRUCTURE_OPERATION
                        };

                        _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(responseOptions));
                    }
                }
            }
            catch (Exception e)
            {
                // Saved for the API log in the finally block.
                exception = e.ToString();
                ResponseOptions responseOptions = new ResponseOptions
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                };
                // The exception response carries the same request and command ids as a normal
                // response would.
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(responseOptions));
            }
            finally
            {
                // Read even after a failure, so failed calls are logged with their elapsed time
                // and exception text.
                TimeSpan span = _stopWatch.Elapsed;
                // Logging errors are swallowed by the empty catch, so they never replace the
                // response already queued.
                try
                {
                    // Logging is skipped unless the API log manager exists and logging is enabled.
                    if (APILogManager.APILogManger != null && APILogManager.EnableLogging)
                    {
                        string methodOperation = null;
                        // Uses the same Create test as ExecuteCommand, so each request is logged
                        // under the path it took.
                        if (_command.method == Common.Protobuf.DataTypeManagementCommand.Method.Create)
                        {
                            // Names are lower-cased, so a Counter create is logged as
                            // "createcounter". A type not listed leaves the name null.
                            switch (_command.type)
                            {
                                case Common.Protobuf.DataTypeManagementCommand.Type.Counter:
                                    methodOperation = "CreateCounter".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.Dictionary:
                                    methodOperation = "CreateDictionary".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.List:
                                    methodOperation = "CreateList".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.Queue:
                                    methodOperation = "CreateQueue".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.HashSet:
                                    methodOperation = "CreateHashSet".ToLower();
                                    break;
                            }
                            APILogItemBuilder logItem = new APILogItemBuilder(methodOperation);
                            // Uses whatever the expiration hint and queryInfo fields hold at this
                            // point, which CreateDataType set if it got that far.
                            System.Collections.Hashtable info = logItem.GetDependencyExpirationAndQueryInfo(expirationHint, queryInfo);

                            // The create log records the name, raw attributes, write-through
                            // option and initial value, along with the timing, client identity and
                            // exception text.
                            logItem.GenerateCreateCollectionManagementAPILogItem(command.dataTypes.dataTypeManagementCommand.name, command.dataTypes.dataTypeManagementCommand.dataTypeAttributes, info, writeThruOption
                                , initialValue, span, clientManager.ClientID, clientManager.ClientIP, exception, command.MethodOverload);
                        }
                        else
                        {
                            switch (_command.type)
                            {
                                case Common.Protobuf.DataTypeManagementCommand.Type.Counter:
                                    methodOperation = "GetCounter".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.Dictionary:
                                    methodOperation = "GetDictionary".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.List:
                                    methodOperation = "GetList".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.Queue:
                                    methodOperation = "GetQueue".ToLower();
                                    break;
                                case Common.Protobuf.DataTypeManagementCommand.Type.HashSet:
                                    methodOperation = "GetHashSet".ToLower();
                                    break;

                            }
                            APILogItemBuilder logItem = new APILogItemBuilder(methodOperation);

                            // The get log records only the name and read-through options, along
                            // with the timing, client identity and exception text.
                            logItem.GenerateGetCollectionManagementAPILogItem(command.dataTypes.dataTypeManagementCommand.name, readThruOption
                                , span, clientManager.ClientID, clientManager.ClientIP, exception, command.MethodOverload);
                        }
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Returns an empty parameter string; only the command name is reported.
        /// </summary>
        public override string GetCommandParameters(out string commandName)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            commandName = "Collection.CreateCollection";
            return sb.ToString();
        }

    }
}
