/*
 * Clears the whole cache for a client, with an empty flag set and a new operation context, and
 * replies with a CLEAR response.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    internal class ClearCommand : KeyValueCommand
    {
        protected override Response.Type ResponseType
        {
            get { return Response.Type.CLEAR; }
        }

        protected override void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response)
        {
            cache.Clear(new BitSet(), null, NewContext());
        }
    }
}
