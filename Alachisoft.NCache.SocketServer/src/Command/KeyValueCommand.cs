/*
 * Runs the commands on single items. Each subclass fills a fresh ValueResponse from the client's
 * cache and names its response type. This frame serializes the response with the request's ids, or
 * an exception response on failure. The finally block writes one API log entry per call, named by
 * the lower-cased response type, with the key from a key or add command when one exists.
 * NewContext is also used by other commands that need a plain cache-operation context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.SocketServer.RuntimeLogging;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// The frame of the commands on single items: runs <see cref="Execute"/> on the client's cache
    /// and replies with the value response it fills, or with the exception it throws.
    /// </summary>
    internal abstract class KeyValueCommand : CommandBase
    {
        /// <summary>
        /// This type also names the API log entry in lower case; for example, CONTAINS is logged as
        /// contains.
        /// </summary>
        protected abstract Response.Type ResponseType { get; }

        /// <summary>
        /// Gets an empty response to fill; a subclass that leaves it untouched still replies with
        /// an empty value.
        /// </summary>
        protected abstract void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response);

        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            Stopwatch executionTime = Stopwatch.StartNew();
            string exceptionMessage = null;
            try
            {
                NCache nCache = clientManager.CmdExecuter as NCache;
                if (nCache == null)
                    throw new OperationFailedException("The client has not connected to a cache.");

                ValueResponse response = new ValueResponse();
                Execute(nCache.Cache, command, response);
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(new ResponseOptions
                {
                    Response = response,
                    RequestId = command.requestID,
                    CommandId = command.commandID,
                    ResponseType = ResponseType
                }));
            }
            catch (System.Exception e)
            {
                // Only the message is logged here, whereas the data-type frame logs the full
                // exception text.
                exceptionMessage = e.Message;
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
                    if (APILogManager.APILogManger != null && APILogManager.EnableLogging)
                    {
                        // The key is taken from the key command first, then from the add command;
                        // a call with neither is logged without a key.
                        string key = command.keyCommand?.key ?? command.addCommand?.key;
                        new APILogItemBuilder(ResponseType.ToString().ToLowerInvariant()).GenerateLogDictListAPILogItem(executionTime.Elapsed, clientManager.ClientID, clientManager.ClientIP,
                            exceptionMessage, null, key == null ? null : new Dictionary<string, string> { ["key"] = key });
                    }
                }
                catch { }
            }
        }

        internal static OperationContext NewContext()
        {
            // Sets only the operation type, without the NotifyMutated field that the data-type
            // context adds.
            return new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
        }
    }
}
