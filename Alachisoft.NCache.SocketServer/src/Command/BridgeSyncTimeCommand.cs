/*
 * Returns the bridge's current time to a client. ExecuteCommand first parses the request id into a
 * CommandInfo. If parsing fails, it records Failure, may queue an exception reply, and returns.
 * Otherwise it gets the time from the client's BridgeWrapper executer, serializes its base time as
 * a double, and queues a BRIDGE_SYNC_TIME response. A failure in that step also records Failure
 * and queues an exception response.
 */
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Serialization;
using Alachisoft.NCache.Serialization.Formatters;
using System;
using Exception = System.Exception;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// This command is used to get the current bridge time.
    /// </summary>
    class BridgeSyncTimeCommand : CommandBase
    {
        /// <summary>
        /// Backs OperationResult and is set to Failure on each failure path; no success value is
        /// assigned here.
        /// </summary>
        private OperationResult _getResult;

        internal override OperationResult OperationResult
        {
            get { return _getResult; }
        }
        public override bool CanHaveLargedata
        {
            get { return false; }
        }

        /// <summary>
        /// Carries the request id, as a string, from ParseCommand to the step that builds the
        /// response.
        /// </summary>
        private struct CommandInfo
        {
            public string RequestId;
        }

        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            // Assigned up front so that cmdInfo is definitely assigned for the later try block,
            // even though every parse failure returns early.
            CommandInfo cmdInfo = new CommandInfo();

            try
            {
                /// Parse command.
                cmdInfo = ParseCommand(command);

            }
            catch (System.ArgumentOutOfRangeException e)
            {
                if (SocketServer.Logger.IsErrorLogsEnabled)
                    SocketServer.Logger.NCacheLog.Error("BRIDGESYNCTIME", "command: " + command + " Error" + e);

                // When immatureId equals "-2", the failure is only recorded and no reply packet is
                // queued.
                _getResult = OperationResult.Failure;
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
                double returnedTime = PROVIDER.Bridge.GetCurrentBridgeTime().CurrentTime.BaseTime;
                Common.Protobuf.Response response = new Common.Protobuf.Response();
                BridgeSyncTimeResponse responseBuilder = new BridgeSyncTimeResponse();

                // The id goes from long to string in ParseCommand and back to long here, so the
                // reply carries the value the client sent in bridgeSyncTimeCommand.
                response.requestId = Convert.ToInt64(cmdInfo.RequestId);
                response.responseType = Common.Protobuf.Response.Type.BRIDGE_SYNC_TIME;
                response.bridgeSyncTimeResponse = responseBuilder;
                // Setting the payload after responseBuilder is attached still reaches the
                // response, because both names refer to the same object and serialization happens
                // on the next line.
                responseBuilder.serializedInfo = CompactBinaryFormatter.ToByteBuffer(returnedTime, null);
                _serializedResponsePackets.Add(ResponseHelper.SerializeResponse(response));
               

            }
            catch (System.Exception exc)
            {
                _getResult = OperationResult.Failure;
                // Unlike the success path, this response is keyed by the outer command.requestID.
                _serializedResponsePackets.Add(ResponseHelper.SerializeExceptionResponse(exc, command.requestID));
            }
        }
        #region	/                 --- Parsing the Command ---           /

        private CommandInfo ParseCommand(Common.Protobuf.Command command)
        {
            CommandInfo cmdInfo = new CommandInfo();
            Common.Protobuf.BridgeSyncTimeCommand syncTimeCommand = command.bridgeSyncTimeCommand;

            cmdInfo.RequestId = syncTimeCommand.requestId.ToString();



            return cmdInfo;
        }
        #endregion
    }
}
