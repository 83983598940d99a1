/*
 * Serves both LOCK and IS_LOCKED on one key. LOCK asks the cache for the lock with the given
 * timeout and returns whether it was taken, plus the lock id and date the cache hands back.
 * IS_LOCKED reads the entry without taking a lock and reports locked only when a lock id other
 * than the one asked with holds it. Both send a LockResponse typed after the command, and any
 * failure goes back as an exception response.
 */
using System;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// Locks an item (<see cref="Common.Protobuf.Command.Type.LOCK"/>), or tells whether another
    /// than the given lock id holds it (<see cref="Common.Protobuf.Command.Type.IS_LOCKED"/>);
    /// the reply carries the holder's lock id and date.
    /// </summary>
    internal class LockCommand : CommandBase
    {
        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            try
            {
                NCache nCache = clientManager.CmdExecuter as NCache;
                if (nCache == null)
                    throw new OperationFailedException("The client has not connected to a cache.");

                Common.Protobuf.LockCommand lockCommand = command.lockCommand;
                LockResponse response = new LockResponse();
                object lockId;
                DateTime lockDate;
                if (command.type == Common.Protobuf.Command.Type.LOCK)
                {
                    // lockTimeout is read as ticks, as in the data-type frame.
                    response.locked = nCache.Cache.Lock(lockCommand.key, new TimeSpan(lockCommand.lockTimeout), out lockId, out lockDate, KeyValueCommand.NewContext());
                }
                else
                {
                    // The asked id is kept apart because the cache call may replace lockId through
                    // its ref parameter.
                    object asked = lockCommand.lockId;
                    lockId = asked;
                    lockDate = DateTime.UtcNow;
                    ulong version = 0;
                    CacheEntry entry = nCache.Cache.GetCacheEntry(lockCommand.key, null, null, ref lockId, ref lockDate, TimeSpan.Zero,
                        LockAccessType.DONT_ACQUIRE, KeyValueCommand.NewContext(), ref version);
                    // A lock held by another comes back in lockId, with no entry.
                    response.locked = entry == null ? lockId != null && !ReferenceEquals(lockId, asked) : entry.IsItemLocked() && !Equals(entry.LockId, asked);
                    // When another holder has the lock, its id and date are reported; otherwise
                    // the values left by the call stand.
                    if (entry != null && response.locked)
                    {
                        lockId = entry.LockId;
                        lockDate = entry.LockDate;
                    }
                }
                // A lock id that is not a string is sent as null; the date is sent as ticks.
                response.lockId = lockId as string;
                response.lockDate = lockDate.Ticks;
                _serializedResponsePackets.Add(clientManager.ResponseBuilder.BuildResponse(new ResponseOptions
                {
                    Response = response,
                    RequestId = command.requestID,
                    CommandId = command.commandID,
                    ResponseType = command.type == Common.Protobuf.Command.Type.LOCK ? Response.Type.LOCK : Response.Type.IS_LOCKED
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
    }
}
