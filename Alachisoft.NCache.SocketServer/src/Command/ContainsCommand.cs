/*
 * Answers whether one key is in the client's cache. The key goes to the cache's bulk contains call
 * as a one-item list, and the reply's found flag is set from the result.
 */
using System.Collections;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    internal class ContainsCommand : KeyValueCommand
    {
        protected override Response.Type ResponseType
        {
            get { return Response.Type.CONTAINS; }
        }

        protected override void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response)
        {
            ArrayList found = cache.Contains(new ArrayList { command.keyCommand.key }, NewContext())["items-found"] as ArrayList;
            // A missing items-found entry, a value that is not an ArrayList, or an empty list all
            // read as not found.
            response.found = found != null && found.Count > 0;
        }
    }
}
