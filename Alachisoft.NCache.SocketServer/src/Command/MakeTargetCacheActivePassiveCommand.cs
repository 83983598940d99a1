using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// The bridge makes the client's cache its active cache, which sends its own writes to the
    /// bridge, or its passive target.
    /// </summary>
    internal class MakeTargetCacheActivePassiveCommand : KeyValueCommand
    {
        protected override Response.Type ResponseType
        {
            get { return Response.Type.ACK; }
        }

        protected override void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response)
        {
            cache.MakeBridgeTargetCacheActive(command.bridgeTargetRoleCommand.makeActive);
        }
    }
}
