/*
 * Replies to a count request with the number of items the client's cache reports, carried in the
 * value response's count field.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    internal class CountCommand : KeyValueCommand
    {
        protected override Response.Type ResponseType
        {
            get { return Response.Type.COUNT; }
        }

        protected override void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response)
        {
            response.count = cache.Count;
        }
    }
}
