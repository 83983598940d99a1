/*
 * Handles a client request to register or unregister for change notifications on a named
 * distributed data type collection. ExecuteCommand turns the protobuf payload into an
 * OperationArgs value and builds an operation context holding the client id and view id. It then
 * passes three callback descriptors, one each for add, update and remove, to the cache's register
 * or unregister call. One success or exception packet is appended to the inherited response list.
 * In the finally block the elapsed time and arguments go to the API log when logging is enabled.
 */
using System;
using Exception = System.Exception;
using System.Diagnostics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using System.Collections.Concurrent;
using Alachisoft.NCache.Runtime.Events;
using Alachisoft.NCache.Util;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common;
using System.Globalization;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Management.APILogging;
using Alachisoft.NCache.SocketServer.RuntimeLogging;


namespace Alachisoft.NCache.SocketServer.Command
{
    internal class CollectionNotificationRegistrationCommand : CommandBase
    {

        public override void ExecuteCommand(ClientManager clientManager, Alachisoft.NCache.Common.Protobuf.Command command)
        {
            // The watch is started before anything else so the log entry covers parsing, the cache
            // call and response building. It is stopped only in finally, so failed calls are timed
            // too.
            Stopwatch executionTime = new Stopwatch();
            executionTime.Start();
            NCache nCache = clientManager.CmdExecuter as NCache;
            // These defaults are set before the try so the finally block can log even if parsing
            // throws. In that case it logs an empty collection name and callback ids of -1.
            OperationArgs opArgs = new OperationArgs(-1);
            string exceptionMessage = null;
            try
            {
                if (nCache != null)
                {
                    opArgs = ParseOperationArguments(command.dataTypes);
                    OperationContext operationContext = CreateOperationContext(clientManager, command);
                    // The three descriptors share the client id, filter and data type and differ
                    // only in the callback id for add, update or remove events.
                    CollectionCallbackInfo addCallbackInfo = new CollectionCallbackInfo(clientManager.ClientID, opArgs.AddCallbackId, opArgs.Filter, opArgs.DataType);
                    CollectionCallbackInfo updateCallbackInfo = new CollectionCallbackInfo(clientManager.ClientID, opArgs.UpdateCallbackId, opArgs.Filter, opArgs.DataType);
                    CollectionCallbackInfo removeCallbackInfo = new CollectionCallbackInfo(clientManager.ClientID, opArgs.RemoveCallbackId, opArgs.Filter, opArgs.DataType);
                    // Register and unregister receive identical arguments; only the cache method
                    // differs.
                    switch (command.dataTypes.collectionNotificationCommand.collectionNotifRegCommand.regType)
                    {
                        case CollectionNotifRegCommand.RegistrationType.RegisterKey:
                            nCache.Cache.RegisterCollectionNotification(opArgs.CollectionName, addCallbackInfo, updateCallbackInfo, removeCallbackInfo, operationContext);
                            break;
                        case CollectionNotifRegCommand.RegistrationType.UnregisterKey:
                            nCache.Cache.UnregisterCollectionNotification(opArgs.CollectionName, addCallbackInfo, updateCallbackInfo, removeCallbackInfo, operationContext);
                            break;
                    }

                    // No fields of the notification response are set here; the return type marks
                    // the reply as a collection change notification.
                    var collectionNotificationResponse = new CollectionNotificationResponse();
                    var dataTypeResponse = new DataTypeResponse()
                    {
                        collectionNotificationResponse = collectionNotificationResponse,
                        returnType = DataTypeResponse.ReturnType.CollectionChangeNotification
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
            }
            catch (Exception e)
            {
                // The exception is kept as text so the finally block can record the failure in the
                // API log.
                exceptionMessage = e.ToString();
                ResponseOptions responseOptions = new ResponseOptions()
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID,
                };
                // A failure still queues exactly one packet, an exception response tagged with the
                // request and command ids.
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(responseOptions));
            }
            finally
            {
                executionTime.Stop();
                TimeSpan elapsed = executionTime.Elapsed;
                try
                {
                    // Logging is optional and guarded, and the empty catch below keeps a logging
                    // failure from affecting the packet already queued.
                    if (APILogManager.APILogManger != null && APILogManager.EnableLogging)
                    {
                        var apiLogItemObjectBuilder = new APILogItemBuilder("CollectionNotificationRegistration");
                        apiLogItemObjectBuilder.GenerateCollectionNotification(opArgs.CollectionName,
                            opArgs.AddCallbackId, opArgs.UpdateCallbackId, opArgs.RemoveCallbackId,
                            exceptionMessage, elapsed,
                            clientManager.ClientID, clientManager.ClientIP);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the context for the cache call from the operation type, the requesting client's
        /// id and the client's last known view id.
        /// </summary>
        private OperationContext CreateOperationContext(ClientManager clientManager, Common.Protobuf.Command command)
        {
            OperationContext operationContext = new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
            operationContext.Add(OperationContextFieldName.ClientID, clientManager.ClientID);

            // For command versions below 1 the inherited forcedViewId is used instead of a value
            // from the request.
            if (command.commandVersion < 1)
            {
                operationContext.Add(OperationContextFieldName.ClientViewId, forcedViewId);
            }
            else
            {
                // InvariantCulture keeps the number's text the same whatever the server's culture
                // settings.
                operationContext.Add(OperationContextFieldName.ClientViewId, command.clientLastViewId.ToString(CultureInfo.InvariantCulture));
            }

            return operationContext;
        }


        /// <summary>
        /// Copies the registration fields from the protobuf command into a fresh OperationArgs. The
        /// filter code goes through GetDataFilter and the item type through
        /// MiscUtil.ItemTypeToDistributedDataType.
        /// </summary>
        private OperationArgs ParseOperationArguments(Common.Protobuf.DataTypes DataTypeCommand)
        {
            OperationArgs opArgs = new OperationArgs(-1);
            CollectionNotifRegCommand _command = DataTypeCommand.collectionNotificationCommand.collectionNotifRegCommand;
            opArgs.CollectionName = DataTypeCommand.name;
            opArgs.Filter = GetDataFilter(_command.datafilter);
            // The callback ids arrive as int and are narrowed to short.
            opArgs.AddCallbackId = (short)_command.addCallbackId;
            opArgs.UpdateCallbackId = (short)_command.updateCallbackId;
            opArgs.RemoveCallbackId = (short)_command.removeCallbackId;
            opArgs.NotifyOnItemExpiration = _command.notifyOnExpiration;
            opArgs.DataType = MiscUtil.ItemTypeToDistributedDataType(_command.itemType);

            return opArgs;
        }

        /// <summary>
        /// Map from protobuff data filter code to .NET enum DataTypeEventDataFilter
        /// </summary>
        private DataTypeEventDataFilter GetDataFilter(int code)
        {
            // A code other than 0 or 1 falls back to None, so a code of 5 gives the same filter as
            // 0.
            switch (code)
            {
                case 0:
                    return DataTypeEventDataFilter.None;
                case 1:
                    return DataTypeEventDataFilter.DataAffected;
            }
            return DataTypeEventDataFilter.None;
        }

        /// <summary>
        /// Holds the parsed registration arguments for one command. As a struct it is returned by
        /// value, so ExecuteCommand works on its own copy.
        /// </summary>
        struct OperationArgs
        {
            internal DistributedDataType DataType;
            internal short AddCallbackId, UpdateCallbackId, RemoveCallbackId;
            internal string CollectionName;
            internal bool NotifyOnItemExpiration;
            internal DataTypeEventDataFilter Filter;

            /// <summary>
            /// The parameter is never read; it exists so a constructor can set these defaults,
            /// since new OperationArgs() would leave the callback ids at 0 instead of -1.
            /// </summary>
            internal OperationArgs(int ignored)
            {
                DataType = default(DistributedDataType);
                AddCallbackId = -1;
                UpdateCallbackId = -1;
                RemoveCallbackId = -1;
                CollectionName = String.Empty;
                NotifyOnItemExpiration = false;
                Filter = DataTypeEventDataFilter.None;
            }
        }
    }
}
