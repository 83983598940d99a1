/*
 * Gives the data-type commands one request path. It finds the client's cache, lets the subclass
 * build a DataTypeResponse, stamps that response with the request and command ids, and serializes
 * it as a DATA_TYPE_RESPONSE packet. Any exception, including a client that never initialized,
 * becomes an exception packet instead. The stopwatch and the exception text feed one API log entry
 * per call. The static helpers turn the request's optional lock info and the context flags into
 * what subclasses pass to the cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// The frame of the data-type commands that reply with a <see cref="DataTypeResponse"/>: runs
    /// <see cref="Execute"/> on the client's cache and replies with what it returns, or with the
    /// exception it throws; each call is written to the API log under <see cref="MethodName"/>.
    /// </summary>
    internal abstract class DataTypeCommand : CommandBase
    {
        /// <summary>
        /// Subclasses read their own sub-command from dataTypes and return the whole response;
        /// anything they throw reaches the client as an exception response.
        /// </summary>
        protected abstract DataTypeResponse Execute(Caching.Cache cache, DataTypes dataTypes);

        /// <summary>The method the API log names the call by.</summary>
        protected abstract string MethodName(DataTypes dataTypes);

        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            // Started before the cache lookup, so the logged time also covers calls that fail
            // early.
            Stopwatch executionTime = Stopwatch.StartNew();
            string exceptionMessage = null;
            try
            {
                NCache nCache = clientManager.CmdExecuter as NCache;
                // A client that has not sent an initialize command has no NCache executer, so the
                // call fails here and is answered by the catch below.
                if (nCache == null)
                    throw new OperationFailedException("The client has not connected to a cache.");

                DataTypeResponse response = Execute(nCache.Cache, command.dataTypes);
                ResponseHelper.SetResponse(response, command.requestID, command.commandID);
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(new ResponseOptions
                {
                    Response = response,
                    RequestId = command.requestID,
                    CommandId = command.commandID,
                    ResponseType = Response.Type.DATA_TYPE_RESPONSE
                }));
            }
            catch (System.Exception e)
            {
                // The full exception text, stack trace included, goes to the API log, while the
                // client gets the exception itself.
                exceptionMessage = e.ToString();
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(new ResponseOptions
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                }));
            }
            finally
            {
                // Logging errors are swallowed so they never escape from finally.
                try
                {
                    // Logs only when a log manager exists and logging is on. The entry carries the
                    // elapsed time, the client's id and IP, any exception text and the data type's
                    // name.
                    if (APILogManager.APILogManger != null && APILogManager.EnableLogging)
                        new APILogItemBuilder(MethodName(command.dataTypes)).GenerateLogDictListAPILogItem(executionTime.Elapsed, clientManager.ClientID, clientManager.ClientIP,
                            exceptionMessage, null, new Dictionary<string, string> { ["name"] = command.dataTypes.name });
                }
                catch { }
            }
        }

        protected static OperationContext NewContext()
        {
            OperationContext context = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
            // NotifyMutated is added here for data-type operations; the key-value commands'
            // context does not set it.
            context.Add(OperationContextFieldName.NotifyMutated, true);
            return context;
        }

        protected static TimeSpan LockTimeout(DataTypes dataTypes)
        {
            // lockTimeout is read as ticks, so 10,000,000 is one second; a request without lock
            // info gets a zero timeout.
            return dataTypes.lockInfo == null ? TimeSpan.Zero : new TimeSpan(dataTypes.lockInfo.lockTimeout);
        }

        protected static string LockId(DataTypes dataTypes)
        {
            // An empty lock id counts as no lock id, so the cache gets null rather than an empty
            // string.
            return dataTypes.lockInfo == null || dataTypes.lockInfo.lockId.Length == 0 ? null : dataTypes.lockInfo.lockId;
        }
    }
}
