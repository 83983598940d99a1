using System;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// The frame of the commands on single items: runs <see cref="Execute"/> on the client's cache
    /// and replies with the value response it fills, or with the exception it throws.
    /// </summary>
    internal abstract class KeyValueCommand : CommandBase
    {
        protected abstract Response.Type ResponseType { get; }

        protected abstract void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response);

        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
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
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildExceptionResponse(new ResponseOptions
                {
                    Exception = e,
                    RequestId = command.requestID,
                    CommandId = command.commandID
                }));
            }
        }

        internal static OperationContext NewContext()
        {
            return new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation);
        }
    }
}
