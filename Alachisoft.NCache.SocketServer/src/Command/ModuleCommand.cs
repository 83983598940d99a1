/*
 * Forwards a module call to the connected cache and returns the module's payload. The module name,
 * client id, request payload and an optional target node go to the cache, and the returned payload
 * is copied into a GET-typed response. An empty target IP means no target node is given.
 */
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Hands a client's module call to the named caching module of the cache it connected to.</summary>
    internal class ModuleCommandHandler : CommandBase
    {
        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            try
            {
                NCache nCache = clientManager.CmdExecuter as NCache;
                if (nCache == null)
                    throw new OperationFailedException("The client has not connected to a cache.");

                ModuleCommand call = command.moduleCommand;
                Address target = string.IsNullOrEmpty(call.targetIp) ? null : new Address(call.targetIp, call.targetPort);
                // Built as a full Response and serialized directly, so modulePayload can be filled
                // on it.
                Response response = new Response { requestId = command.requestID, commandID = command.commandID, responseType = Response.Type.GET };
                response.modulePayload.AddRange(nCache.Cache.ExecuteModuleCommand(call.moduleName, clientManager.ClientID, call.payload, target));
                _serializedResponsePackets.Add(ResponseHelper.SerializeResponse(response));
            }
            catch (System.Exception e)
            {
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(new ResponseOptions
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                }));
            }
        }
    }
}
