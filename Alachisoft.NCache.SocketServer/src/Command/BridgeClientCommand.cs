/*
 * Answers the commands of a cache connected to a bridge. BRIDGE_INIT ties the connection to a new
 * BridgeWrapper and records it in the connection table. Every other type requires that wrapper and
 * is mapped onto one call to its bridge. Each command yields exactly one reply packet, carrying
 * the request and command ids. Any exception, including one for an unsupported type or an
 * uninitialized connection, turns the reply into a NAK that carries the exception.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Serialization.Formatters;
using CommandType = Alachisoft.NCache.Common.Protobuf.Command.Type;
using ResponseType = Alachisoft.NCache.Common.Protobuf.Response.Type;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// The bridge's side of a cache connected to it (the cache's bridge client): the handshake,
    /// which ties the connection to the bridge through a <see cref="BridgeWrapper"/>; then the
    /// cache's operations for the bridge's queue, its replicator status, the state-transfer steps,
    /// heartbeat answers and polls for room after a full queue. Each reply carries the request's
    /// id; a failure comes back as NAK with the exception.
    /// </summary>
    internal class BridgeClientCommand : CommandBase
    {
        /// <summary>From this version on, a cache sends its state-transfer key lists as lists.</summary>
        private const int BridgeProtocolVersion = 5380;

        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            Common.Protobuf.BridgeCommand bridgeCommand = command.bridgeCommand;
            Common.Protobuf.BridgeResponse result = new Common.Protobuf.BridgeResponse();
            Common.Protobuf.Response response = new Common.Protobuf.Response { requestId = command.requestID, commandID = command.commandID, bridgeResponse = result };
            try
            {
                // Only BRIDGE_INIT may come first. Any other command sent before it fails in
                // Execute.
                response.responseType = command.type == CommandType.BRIDGE_INIT
                    ? Initialize(clientManager, bridgeCommand, result)
                    : Execute(clientManager, command.type, bridgeCommand, result);
            }
            catch (Exception e)
            {
                response.responseType = ResponseType.NAK;
                // The bridge payload is dropped, so a NAK carries only the exception.
                response.bridgeResponse = null;
                response.exception = ResponseHelper.ToProtobuf(e);
            }
            // This is reached on both success and failure, so the client always gets one reply.
            _serializedResponsePackets.Add(ResponseHelper.SerializeResponse(response));
        }

        private static ResponseType Initialize(ClientManager clientManager, Common.Protobuf.BridgeCommand command, Common.Protobuf.BridgeResponse result)
        {
            // A repeated init on the same connection disposes the earlier executer before it is
            // replaced.
            clientManager.CmdExecuter?.Dispose();
            clientManager.CmdExecuter = null;
            clientManager.ClientID = command.clientId;
            clientManager.UniqueCacheID = command.srcUniqueId;
            BridgeWrapper wrapper = new BridgeWrapper(command.bridgeId, clientManager, null, null, null, null, null, command.cacheId, command.srcUniqueId);
            clientManager.CmdExecuter = wrapper;
            // The table is shared, so it is locked. A later init with the same client id replaces
            // the earlier entry.
            lock (ConnectionManager.ConnectionTable)
                ConnectionManager.ConnectionTable[command.clientId] = clientManager;

            result.isTlsEnabled = SslConfiguration.SslConnectionEnabled;
            result.bridgeProtocolVersion = BridgeProtocolVersion;
            // This tells the cache whether the bridge is already running.
            result.startReplication = wrapper.Bridge.IsRunning;
            return ResponseType.INIT;
        }

        private static ResponseType Execute(ClientManager clientManager, CommandType type, Common.Protobuf.BridgeCommand command, Common.Protobuf.BridgeResponse result)
        {
            BridgeWrapper wrapper = clientManager.CmdExecuter as BridgeWrapper;
            // This exception is caught in ExecuteCommand and becomes a NAK.
            if (wrapper == null)
                throw new OperationFailedException("The connection has not been initialized with a bridge.");
            Bridge bridge = wrapper.Bridge;

            switch (type)
            {
                case CommandType.BRIDGE_HYBRID_BULK:
                    // The batch is enqueued under the wrapper's cache name. The operations that
                    // failed are serialized back into the reply's value.
                    HashVector failed = bridge.EnqueueBridgeOperations(ToOperations(CompactBinaryFormatter.FromByteBuffer(command.data, null)), wrapper.CacheNameWithAlias);
                    result.value = CompactBinaryFormatter.ToByteBuffer(failed, null);
                    return ResponseType.BRIDGE_SYNC;

                case CommandType.BRIDGE_GET_REPLICATOR_STATUS:
                    // When the command names no cache, the wrapper's cache name is used.
                    result.isActive = bridge.GetReplicatorStatus(command.cacheId ?? wrapper.CacheNameWithAlias).IsActive;
                    return ResponseType.REPLICATOR_CONFIG;

                case CommandType.BRIDGE_GET_STATE_TRANSFER_INFO:
                // Both commands get the same answer. The value is set only when there are keys to
                // transfer.
                case CommandType.BRIDGE_GET_TRANSFERABLE_KEY_LIST:
                    StateTransferInfo info = bridge.GetStateTransferStatus(clientManager.UniqueCacheID);
                    result.stateTransferStatus = (int)info.Status;
                    if (info.TransferableKeys != null) result.value = CompactBinaryFormatter.ToByteBuffer(info.TransferableKeys, null);
                    return ResponseType.BRIDGE_STATE;

                case CommandType.BRIDGE_SET_TRANSFERABLE_KEY_LIST:
                    // Data that is not an ArrayList is passed on as null.
                    bridge.SetStateTransferKeysList(CompactBinaryFormatter.FromByteBuffer(command.data, null) as ArrayList);
                    return ResponseType.ACK;

                case CommandType.BRIDGE_SIGNAL_END_OF_STATE_TRANSFER:
                    bridge.SignalEndOfStateTransfer();
                    return ResponseType.ACK;

                case CommandType.BRIDGE_HEART_BEAT_RECEIVED:
                    // A heartbeat is only acknowledged and changes no bridge state.
                    return ResponseType.ACK;

                case CommandType.BRIDGE_POLL_FOR_RESUMING_REPLICATION:
                    // This reports whether the bridge has room, so a cache held back by a full
                    // queue knows when it can resume.
                    result.canResumeReplication = bridge.IsSpaceAvailableInBridge();
                    return ResponseType.STATUS;
            }
            // Any other command type ends here, and the reply becomes a NAK.
            throw new NotSupportedException("The bridge command " + type + " is not supported.");
        }

        /// <summary>The operations of a batch, which a cache sends as an array of them.</summary>
        private static BridgeOperation[] ToOperations(object batch)
        {
            BridgeOperation[] operations = batch as BridgeOperation[];
            // An array that is already typed as operations is returned as it is.
            if (operations != null) return operations;
            // A null batch, a batch of another type, or an element that is not an operation throws
            // here or in the copy, and the command is answered with a NAK.
            object[] items = (object[])batch;
            operations = new BridgeOperation[items.Length];
            Array.Copy(items, operations, items.Length);
            return operations;
        }
    }
}
