/*
 * Chooses the handler object for one incoming protocol command, creating a new instance on every
 * call. GetCommand switches on the command's type first. A type not in the switch falls through to
 * checks of which sub-command part is set, tried in the order bridge, tools, module. Anything left
 * gets UnknownCommand, which answers with a NotSupportedException. DATA_TYPE commands are routed
 * by GetDataTypeCommand according to which part of dataTypes is present, and list commands are
 * routed further by their list type.
 */
using System;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.SocketServer.Command;

namespace Alachisoft.NCache.SocketServer
{
    /// <summary>The handler of each command of the client protocol.</summary>
    internal static class CommandManager
    {
        internal static CommandBase GetCommand(Common.Protobuf.Command command)
        {
            switch (command.type)
            {
                case Common.Protobuf.Command.Type.INIT: return new InitializeCommand();
                // ADD and INSERT share one handler.
                case Common.Protobuf.Command.Type.ADD:
                case Common.Protobuf.Command.Type.INSERT: return new Command.AddCommand();
                case Common.Protobuf.Command.Type.GET: return new GetCommand();
                case Common.Protobuf.Command.Type.REMOVE: return new RemoveCommand();
                case Common.Protobuf.Command.Type.CONTAINS: return new ContainsCommand();
                case Common.Protobuf.Command.Type.COUNT: return new CountCommand();
                case Common.Protobuf.Command.Type.CLEAR: return new ClearCommand();
                case Common.Protobuf.Command.Type.REGISTER_KEY_NOTIF: return new RegisterKeyNotificationCommand();
                case Common.Protobuf.Command.Type.DATA_TYPE: return GetDataTypeCommand(command.dataTypes);
                // LOCK and IS_LOCKED share one handler.
                case Common.Protobuf.Command.Type.LOCK:
                case Common.Protobuf.Command.Type.IS_LOCKED: return new Command.LockCommand();
                case Common.Protobuf.Command.Type.DATASET: return new Command.DatasetCommand();
                case Common.Protobuf.Command.Type.HYBRID_BULK: return new Command.HybridBulkCommand();
                case Common.Protobuf.Command.Type.BRIDGE_SYNC_TIME: return new Command.BridgeSyncTimeCommand();
                case Common.Protobuf.Command.Type.BRIDGE_REQUEST_STATE_TRANSFER: return new Command.RequestStateTransferCommand();
                case Common.Protobuf.Command.Type.BRIDGE_MAKE_TARGET_ACTIVE_PASSIVE: return new MakeTargetCacheActivePassiveCommand();
            }
            // Reached only for a type the switch does not list. The first non-null part decides,
            // so a command carrying both a bridge part and a tools part goes to the bridge
            // handler.
            if (command.bridgeCommand != null) return new BridgeClientCommand();
            if (command.toolsCommand != null) return new ToolsCommandHandler();
            if (command.moduleCommand != null) return new ModuleCommandHandler();
            return new UnknownCommand();
        }

        private static CommandBase GetDataTypeCommand(DataTypes dataTypes)
        {
            // A DATA_TYPE command without its dataTypes part is treated as unknown.
            if (dataTypes == null) return new UnknownCommand();
            // The parts are checked in this order, so when several are set the earliest listed one
            // wins. For example, a command with both a dictionary part and a list part becomes a
            // DictionaryOperationCommand.
            if (dataTypes.dataTypeManagementCommand != null) return new Command.DataTypeManagementCommand();
            if (dataTypes.collectionNotificationCommand != null) return new CollectionNotificationRegistrationCommand();
            if (dataTypes.dictionaryCommand != null) return new DictionaryOperationCommand();
            if (dataTypes.collectionCommand != null) return new CollectionOperationCommand();
            if (dataTypes.listCommand != null)
            {
                // A list command whose type is not one of these five falls out of the switch to
                // UnknownCommand.
                switch (dataTypes.listCommand.type)
                {
                    case ListCommand.Type.LIST_ADD_WITHOUT_INDEX: return new ListAddCommand();
                    case ListCommand.Type.LIST_INSERT_WITH_INDEX: return new ListInsertWithIndexCommand();
                    case ListCommand.Type.LIST_REMOVE_WITH_INDEX: return new ListRemoveWithIndexCommand();
                    case ListCommand.Type.LIST_REMOVE_WITHOUT_INDEX: return new ListRemoveWithoutIndexCommand();
                    case ListCommand.Type.LIST_SEARCH: return new ListSearchCommand();
                }
            }
            return new UnknownCommand();
        }

        /// <summary>Replies to a command this service has no handler for with an exception.</summary>
        private sealed class UnknownCommand : CommandBase
        {
            public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
            {
                // The reply names the command's type and keeps its request and command ids, so the
                // client can match it to the request it sent.
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(new ResponseOptions
                {
                    Exception = new NotSupportedException("The command " + command.type + " is not supported by this server."),
                    RequestId = command.requestID,
                    CommandId = command.commandID
                }));
            }
        }
    }
}
