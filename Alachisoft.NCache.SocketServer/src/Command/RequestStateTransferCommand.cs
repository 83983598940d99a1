/*
 * Starts a state transfer through the bridge when a client asks, then acknowledges the request.
 * ExecuteCommand first calls ParseCommand, which stores the nested
 * bridgeRequestStateTransferCommand in a field. If that fails, it records Failure and may queue an
 * exception reply. Next it asks the client's BridgeWrapper executer to start the transfer, passing
 * the client's unique cache id and the wrapper's cache id. It then queues an empty
 * BRIDGE_REQUEST_STATE_TRANSFER response that echoes the stored request id. An error in that step
 * becomes a Failure result and an exception response.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Serialization.Formatters;
using System;
using Exception = System.Exception;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// This command is used to start a state transfer through the bridge.
    /// </summary>
    class RequestStateTransferCommand : CommandBase
    {
        /// <summary>
        /// Written by ParseCommand and read when the response is built, so ParseCommand must run
        /// first within the same ExecuteCommand call.
        /// </summary>
        private Common.Protobuf.RequestStateTransferCommand bridgeCommand;
        private OperationResult _getResult;

        internal override OperationResult OperationResult
        {
            get { return _getResult; }
        }
        public override bool CanHaveLargedata
        {
            get { return false; }
        }

        private struct CommandInfo
        {
            public string RequestId;
        }

        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            try
            {
                /// Parse command.
                ParseCommand(command, clientManager);
            }
            catch (System.ArgumentOutOfRangeException e)
            {
                if (SocketServer.Logger.IsErrorLogsEnabled)
                    SocketServer.Logger.NCacheLog.Error("GetStateTransferInfoCommand", "command: " + command + " Error" + e);

                _getResult = OperationResult.Failure;
                // When immatureId equals "-2", no reply is queued and only Failure is recorded.
                if (!immatureId.Equals("-2"))
                {
                    /// Add response to list
                    _serializedResponsePackets.Add(ResponseHelper.SerializeExceptionResponse(e, command.requestID));
                }

                return;
            }
            catch (Exception e)
            {
                _getResult = OperationResult.Failure;
                if (!immatureId.Equals("-2"))
                {
                    /// Add response to list
                    _serializedResponsePackets.Add(clientManager.ReplyPacket(ExceptionPacket(e, immatureId), ParsingExceptionMessage(e)));
                }

                return;
            }

            try
            {
                BridgeWrapper PROVIDER;
                PROVIDER = clientManager.CmdExecuter as BridgeWrapper;
                // The transfer is started before any response is built, so an exception here
                // leaves only the exception response below.
                PROVIDER.Bridge.InitiateStateTransfer(clientManager.UniqueCacheID, PROVIDER.CacheId);
                Common.Protobuf.Response response = new Common.Protobuf.Response();
                // The response body carries no fields, so the reply only acknowledges that
                // InitiateStateTransfer returned without throwing.
                BridgeRequestStateTransferResponse bridgeRequestStateTransferResponse = new BridgeRequestStateTransferResponse();

                response.requestId = bridgeCommand.requestId;
                response.responseType = Common.Protobuf.Response.Type.BRIDGE_REQUEST_STATE_TRANSFER;
                response.bridgeRequestStateTransferResponse = bridgeRequestStateTransferResponse;
                _serializedResponsePackets.Add(ResponseHelper.SerializeResponse(response));
               
            }
            catch (System.Exception exc)
            {
                _getResult = OperationResult.Failure;
                // Keyed by the outer command.requestID rather than by bridgeCommand.requestId,
                // which the success path uses.
                _serializedResponsePackets.Add(ResponseHelper.SerializeExceptionResponse(exc, command.requestID));
            }
        }

        #region	/                 --- Parsing the Command ---           /

        private void ParseCommand(Common.Protobuf.Command command, ClientManager clientManager)
        {
            bridgeCommand = command.bridgeRequestStateTransferCommand;
        }

        #endregion
    }
}
