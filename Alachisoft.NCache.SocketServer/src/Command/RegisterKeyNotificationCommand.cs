/*
 * Registers a key's update and remove callback ids for the client, or drops them when unregister
 * is set, through the client's NCache executer. It then acknowledges with an empty
 * REGISTER_KEY_NOTIF response. Only the not-connected case becomes an exception response here, and
 * an error from registration is not caught in this method.
 */
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Registers or drops the client's update and remove callbacks of a key.</summary>
    internal class RegisterKeyNotificationCommand : CommandBase
    {
        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            NCache nCache = clientManager.CmdExecuter as NCache;
            if (nCache == null)
            {
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(new ResponseOptions
                {
                    Exception = new OperationFailedException("The client has not connected to a cache."),
                    RequestId = command.requestID,
                    CommandId = command.commandID
                }));
                return;
            }
            RegisterKeyNotifCommand register = command.registerKeyNotifCommand;
            // The same call both registers and unregisters, with the unregister flag deciding
            // which.
            nCache.RegisterKeyNotification(register.key, register.updateCallbackId, register.removeCallbackId, register.unregister);
            _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(new ResponseOptions
            {
                Response = new ValueResponse(),
                RequestId = command.requestID,
                CommandId = command.commandID,
                ResponseType = Response.Type.REGISTER_KEY_NOTIF
            }));
        }
    }
}
