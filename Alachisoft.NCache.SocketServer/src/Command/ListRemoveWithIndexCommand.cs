/*
 * Removes items from a distributed list by position on behalf of a client. ExecuteCommand reads
 * the list key, lock info, write-through options, removal method, and start and end values from
 * the protobuf command. It builds a ListRemoveWithIndexOperation and passes it to the cache. A
 * void success response or an exception response is queued, and the finally block logs the elapsed
 * time, start, end and lock timeout when API logging is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Protobuf;
using Exception = System.Exception;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.SocketServer.RuntimeLogging;

namespace Alachisoft.NCache.SocketServer.Command
{
    internal class ListRemoveWithIndexCommand : CommandBase
    {
        /// <summary>
        /// These values are held in fields rather than locals so the finally block, outside the
        /// try's scope, can read them for logging.
        /// </summary>
        private ListRemoveWithIndex _command;
        private WriteThruOptions writeThruOption;

        private string lockId;
        private TimeSpan lockTimeout;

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


                _command = command.dataTypes.listCommand.listRemoveWithIndex;

                OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                operationContext.Add(OperationContextFieldName.NotifyMutated, true);

                string key = command.dataTypes.name;
                lockId = command.dataTypes.lockInfo.lockId;
                // The lock timeout is read as ticks of 100 ns. For example, 300,000,000 ticks make
                // 30 seconds, which the log prints as 00:00:30.
                lockTimeout = new TimeSpan(command.dataTypes.lockInfo.lockTimeout);

                // Enum.ToObject does not check that method is a defined OpType member, so an
                // unknown number passes through unchanged.
                var operationType = (ListRemoveWithIndexOperation.OpType)(Enum.ToObject(typeof(ListRemoveWithIndexOperation.OpType), _command.method));

                writeThruOption = new WriteThruOptions((WriteMode)(byte)command.dataTypes.dsWriteOption, command.dataTypes.providerName);

                // Start and end go into the generic Arg1 and Arg2 slots. What they mean is decided
                // by OperationType inside the operation, not here.
                var op = new ListRemoveWithIndexOperation(key, lockId, lockTimeout) { Arg1 = _command.start, Arg2= _command.end,  OperationType = operationType, WriteThruOptions = writeThruOption };
                nCache.Cache.ListRemoveWithIndex(op, operationContext);

                // The watch is stopped here only on success. On failure it keeps running, and
                // Elapsed in finally reads the time up to that point.
                executionTime.Stop();
                var voidCollectionResponse = new VoidCollectionResponse();
                var dataTypeResponse = new DataTypeResponse()
                {
                    voidCollectionResponse = voidCollectionResponse,
                    returnType = DataTypeResponse.ReturnType.SuccessStatus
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
                        Dictionary<string, string> argumentList = new Dictionary<string, string>();
                        // Start and end are logged even when the call failed, because they come
                        // straight from the request.
                        argumentList.Add("start", _command.start.ToString());
                        argumentList.Add("end", _command.end.ToString());

                        if (!String.IsNullOrEmpty(lockId))
                        {
                            // The hh format prints only the hours component, so days are dropped:
                            // a 25-hour timeout is logged as 01:00:00.
                            argumentList.Add("locktimeout", lockTimeout.ToString(@"hh\:mm\:ss"));
                        }

                        var apiLogItemObjectBuilder = new APILogItemBuilder("ListRemoveWithIndex");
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
        public override string GetCommandParameters(out string commandName)
        {
            StringBuilder cmdLog = new StringBuilder();
            commandName = "DistributedList.ListRemoveWithIndex";

            return cmdLog.ToString();
        }
    }
}
