/*
 * Inserts one item into a distributed list at a given index on behalf of a client. ExecuteCommand
 * reads the list key, lock info, write-through options and item bytes from the protobuf command.
 * It builds a ListInsertWithIndexOperation from them and hands it to the cache. A void success
 * response or an exception response is queued, and the finally block logs the elapsed time, index
 * and lock timeout when API logging is on.
 */
using System;
using System.Text;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Protobuf;
using Exception = System.Exception;
using Alachisoft.NCache.Common.ResponseSerialization;
using System.Diagnostics;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.SocketServer.RuntimeLogging;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.JSON;

namespace Alachisoft.NCache.SocketServer.Command
{
    internal class ListInsertWithIndexCommand : CommandBase
    {
        /// <summary>
        /// These values are held in fields rather than locals so the finally block, outside the
        /// try's scope, can read them for logging.
        /// </summary>
        private ListInsertWithIndex _command;
        private WriteThruOptions writeThruOption;
        private BinaryJsonValue item;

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

                _command = command.dataTypes.listCommand.listInsertWithIndex;

                OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                operationContext.Add(OperationContextFieldName.NotifyMutated, true);

                string key = command.dataTypes.name;
                lockId = command.dataTypes.lockInfo.lockId;
                // The lock timeout arrives as ticks of 100 ns. For example, 10,000,000 ticks make
                // one second, which the log prints as 00:00:01.
                lockTimeout = new TimeSpan(command.dataTypes.lockInfo.lockTimeout);

                // Enum.ToObject does not check that method is a defined OpType member, so an
                // unknown number passes through as it is.
                var operationType = (ListInsertWithIndexOperation.OpType)(Enum.ToObject(typeof(ListInsertWithIndexOperation.OpType), _command.method));

                // The write mode is cast through byte straight to WriteMode, and the provider name
                // travels with it in the options.
                writeThruOption = new WriteThruOptions((WriteMode)(byte)command.dataTypes.dsWriteOption, command.dataTypes.providerName);
                // The flag sent with the value is kept on the BinaryJsonValue together with its
                // bytes.
                item = new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(_command.value.data)) { Flag = _command.value.flag };
                var op = new ListInsertWithIndexOperation(key, lockId, lockTimeout) { Index = _command.index, Item = item, OperationType = operationType, WriteThruOptions = writeThruOption };
                nCache.Cache.ListInsertWithIndex(op, operationContext);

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
                        var apiLogItemObjectBuilder = new APILogItemBuilder("ListInsertWithIndex");
                        Dictionary<string, string> argumentList = new Dictionary<string, string>();
                        if (!String.IsNullOrEmpty(lockId))
                        {
                            // The hh format prints only the hours component, so days are dropped:
                            // a 25-hour timeout is logged as 01:00:00.
                            argumentList.Add("locktimeout", lockTimeout.ToString(@"hh\:mm\:ss"));
                        }

                        argumentList.Add("index", _command.index.ToString());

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
            commandName = "DistributedList.ListInsertWithIndex";

            return cmdLog.ToString();
        }
    }
}
