/*
 * Searches a distributed list for one value and returns an integer result from the cache.
 * ExecuteCommand wraps the request's item bytes in a BinaryJsonValue and builds a
 * ListSearchOperation with the key and lock info. It sends the cache's answer back in an
 * IntCollection response, or an exception response if the call fails. The finally block logs the
 * elapsed time, lock timeout and result when API logging is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.JSON;
using Alachisoft.NCache.Common.Protobuf;
using Exception = System.Exception;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.SocketServer.RuntimeLogging;

namespace Alachisoft.NCache.SocketServer.Command
{
    internal class ListSearchCommand : CommandBase
    {
        private ListSearch _command;
        /// <summary>
        /// Only a successful search overwrites this field, and the finally block logs whatever it
        /// holds.
        /// </summary>
        private int result = 0;

        /// <summary>
        /// These values are held in fields rather than locals so the finally block, outside the
        /// try's scope, can read them for logging.
        /// </summary>
        private string lockId;
        private TimeSpan lockTimeout;
        private BinaryJsonValue item;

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


                _command = command.dataTypes.listCommand.listSearch;

                OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
                operationContext.Add(OperationContextFieldName.NotifyMutated, true);

                string key = command.dataTypes.name;
                lockId = command.dataTypes.lockInfo.lockId;
                // The lock timeout is read as ticks of 100 ns. For example, 10,000,000 ticks make
                // one second, which the log prints as 00:00:01.
                lockTimeout = new TimeSpan(command.dataTypes.lockInfo.lockTimeout);
                item = new BinaryJsonValue(UserBinaryObject.CreateUserBinaryObject(_command.item.data));

                // Only the item and lock data are set on the operation; no write-through options
                // are attached.
                var op = new ListSearchOperation(key, lockId, lockTimeout) { Item = item }; 
                result = nCache.Cache.ListSearch(op, operationContext);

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
                        var apiLogItemObjectBuilder = new APILogItemBuilder("ListSearch");
                        Dictionary<string, string> argumentList = new Dictionary<string, string>();
                        if (!String.IsNullOrEmpty(lockId))
                        {
                            argumentList.Add("locktimeout", lockTimeout.ToString(@"hh\:mm\:ss"));
                        }
                        argumentList.Add("result", result.ToString());
                        // The null argument stands for the write-through options, which this
                        // search does not build.
                        apiLogItemObjectBuilder.GenerateLogDictListAPILogItem(elapsed, clientManager.ClientID, clientManager.ClientIP, exceptionMessage, null, argumentList);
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
            commandName = "DistributedList.ListSearch";

            return cmdLog.ToString();
        }
    }
}
