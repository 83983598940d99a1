/*
 * Handles the client's remove command: it removes the key's item from the cache and fills the
 * reply through GetCommand.Fill with the entry the remove returned. A command with no lock part
 * removes with locks ignored. One with a lock part passes that part's lock id, version and access
 * type to the cache.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Protobuf;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>Removes an item and gives back what it held.</summary>
    internal class RemoveCommand : KeyValueCommand
    {
        protected override Response.Type ResponseType
        {
            get { return Response.Type.REMOVE; }
        }

        protected override void Execute(Caching.Cache cache, Common.Protobuf.Command command, ValueResponse response)
        {
            Common.Protobuf.LockCommand lockCommand = command.lockCommand;
            // Without a lock part the cache gets no lock id, version 0 and IGNORE_LOCK. Otherwise
            // the client's lock id, version and access type are passed as sent, with the access
            // type cast straight from its wire integer.
            GetCommand.Fill(response, lockCommand == null
                ? cache.Remove(command.keyCommand.key, new BitSet(), null, null, 0, LockAccessType.IGNORE_LOCK, null, NewContext())
                : cache.Remove(command.keyCommand.key, new BitSet(), null, lockCommand.lockId, lockCommand.version, (LockAccessType)lockCommand.accessType, null, NewContext()));
        }
    }
}
