/*
 * Removes the given values from a distributed list, matching by value rather than position, and
 * returns an integer result from the cache. ExecuteCommand wraps each byte payload of the request
 * in a BinaryJsonValue and collects them in a ClusteredList. It sends them to the cache in a
 * ListRemoveWithoutIndexOperation together with the key, lock info and write-through options. The
 * cache's integer comes back in an IntCollection response, or an exception response is queued on
 * failure. The finally block logs the request's item count and the result when API logging is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Protobuf;
using Exception = System.Exception;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.SocketServer.RuntimeLogging;

namespace Alachisoft.NCache.SocketServer.Command
{
    internal class ListRemoveWithoutIndexCommand : CommandBase
    {
        /// <summary>
        /// The field starts at -1 and is overwritten only by a successful cache call, and the
        /// finally block logs whatever it holds.
        /// </summary>
        private int result = -1;
        private ListRemoveWithoutIndex _command;

        private string lockId;
        private TimeSpan lockTimeout;
        private WriteThruOptions writeThruOption;

        /// <summary>
        /// The list is built fresh on each call from the request's items, one BinaryJsonValue per
        /// CollectionItem, in request order.
        /// </summary>
        private ClusteredList<ExtendedJsonValueBase> items;

        public override void ExecuteCommand(ClientManager clientManager, Alachisoft.NCache.Common.Protobuf.Command command)
        {
            Stopwatch executionTime = new Stopwatch();
            executionTime.Start();
            String exceptionMessage = null;
            NCache nCache = clientManager.CmdExecuter as NCache;
            try
            {
                // Returning here queues no response packet, though the finally block still runs.
                if (nCache == null) return;


                _command = command.dataTypes.listCommand.listRemoveWithoutIndex;

                OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                operationContext.Add(OperationContextFieldName.NotifyMutated, true);

                string key = command.dataTypes.name;
                lockId = command.dataTypes.lockInfo.lockId;
                // The lock timeout is read as ticks of 100 ns. For example, 10,000,000 ticks make
                // one second, which the log prints as 00:00:01.
                lockTimeout = new TimeSpan(command.dataTypes.lockInfo.lockTimeout);
                writeThruOption = new WriteThruOptions((WriteMode)(byte)command.dataTypes.dsWriteOption, command.dataTypes.providerName);

                items = new ClusteredList<ExtendedJsonValueBase>();
                // An empty data list yields an empty collection, which is still sent to the cache.
                foreach (CollectionItem item in _command.data)
                {
                    ExtendedJsonValueBase jsonItem = new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(item.data));
                    items.Add(jsonItem);
                }

                var op = new ListRemoveWithoutIndexOperation(key, lockId, lockTimeout) { Collection = items, WriteThruOptions = writeThruOption};
                // The cache's return value is sent to the client unchanged as the IntCollection
                // value.
                result = nCache.Cache.ListRemoveWithoutIndex(op, operationContext);

                // The watch is stopped here only on success. On failure it keeps running, and
                // Elapsed in finally reads the time up to that point.
                executionTime.Stop();
                var intCollectionResponse = new Common.Protobuf.IntCollectionResponse()
                {
                    value = result
                };
                var dataTypeResponse = new DataTypeResponse()
                {
                    intCollectionResponse = intCollectionResponse,
                    returnType = DataTypeResponse.ReturnType.IntCollection
                };

                ResponseHelper.SetResponse(dataTypeResponse, command.requestID, command.commandID);
                ResponseOptions responseOptions = new ResponseOptions()
                {
                    Response = dataTypeResponse,
                    CommandId = command.commandID,
                    RequestId = command.requestID,
                    ResponseType = Common.Protobuf.Response.Type.DATA_TYPE_RESPONSE
                };

                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(responseOptions));
            }
            catch (Exception e)
            {
                exceptionMessage = e.ToString();
                ResponseOptions responseOptions = new ResponseOptions()
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID,
                };

                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(responseOptions));
            }
            finally
            {
                TimeSpan elapsed = executionTime.Elapsed;
                try
                {
                    if (APILogManager.APILogManger != null && APILogManager.EnableLogging)
                    {
                        var apiLogItemObjectBuilder = new APILogItemBuilder("ListRemoveWithoutIndex");
                        Dictionary<string, string> argumentList = new Dictionary<string, string>();
                        if (!String.IsNullOrEmpty(lockId))
                        {
                            // The hh format prints only the hours component, so days are dropped:
                            // a 25-hour timeout is logged as 01:00:00.
                            argumentList.Add("locktimeout", lockTimeout.ToString(@"hh\:mm\:ss"));
                        }
                        // The count comes from the request and resultcount from the cache, so the
                        // log shows both side by side.
                        argumentList.Add("count", _command.data.Count.ToString());
                        argumentList.Add("resultcount", result.ToString());
                        apiLogItemObjectBuilder.GenerateLogDictListAPILogItem(elapsed, clientManager.ClientID, clientManager.ClientIP, exceptionMessage, writeThruOption, argumentList);
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Only the command name is reported. The StringBuilder is never filled, so the parameter
        /// string is empty.
        /// </summary>
        public override String GetCommandParameters(out string commandName)
        {
            StringBuilder cmdLog = new StringBuilder();
            commandName = "DistributedList.ListRemoveWithoutIndex";

            return cmdLog.ToString();
        }
    }
}
