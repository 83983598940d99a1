/*
 * Serves a tool's request against a connected cache client: either every key of the cache or one
 * stored item. ExecuteCommand first requires the client's executer to be an NCache, so a client
 * that has not connected to a cache is refused. It then builds one GET-typed response and lets
 * AddKeys or GetItem fill it before queueing the serialized packet. Any exception on this path
 * becomes an exception reply with the same request and command ids, including the not-connected
 * one.
 */
using System;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Protobuf;
using Alachisoft.NCache.Common.ResponseSerialization;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.SocketServer.Command
{
    /// <summary>
    /// The tools' reads of a cache: all its keys (walked chunk by chunk as the engine hands them
    /// out), or one item as stored, with its flag, version, expirations, group and entry type.
    /// </summary>
    internal class ToolsCommandHandler : CommandBase
    {
        public override void ExecuteCommand(ClientManager clientManager, Common.Protobuf.Command command)
        {
            try
            {
                NCache nCache = clientManager.CmdExecuter as NCache;
                if (nCache == null)
                    throw new OperationFailedException("The client has not connected to a cache.");

                Response response = new Response { requestId = command.requestID, commandID = command.commandID, responseType = Response.Type.GET };
                // Any tools type other than GET_KEYS is handled as a read of the single item under
                // toolsCommand.key.
                if (command.toolsCommand.type == ToolsCommand.Type.GET_KEYS)
                    AddKeys(nCache.Cache, response);
                else
                    response.value = GetItem(nCache.Cache, command.toolsCommand.key, response);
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

        private static void AddKeys(Caching.Cache cache, Response response)
        {
            EnumerationPointer pointer = new EnumerationPointer();
            // Each call asks for the chunk after the given pointer, and that chunk's keys are
            // appended in arrival order.
            while (true)
            {
                EnumerationDataChunk chunk = cache.GetNextChunk(pointer, KeyValueCommand.NewContext());
                if (chunk == null) break;
                if (chunk.Data != null) response.keys.AddRange(chunk.Data);
                // The walk stops on a chunk marked last, or on a missing or finished pointer.
                // Otherwise the returned pointer is fed back, so the next call continues where
                // this chunk ended.
                if (chunk.IsLastChunk || chunk.Pointer == null || chunk.Pointer.HasFinished) break;
                pointer = chunk.Pointer;
            }
        }

        private static ValueResponse GetItem(Caching.Cache cache, string key, Response response)
        {
            object lockId = null;
            DateTime lockDate = DateTime.UtcNow;
            ulong version = 0;
            // The read ignores locks, so a locked item is still shown. Of the ref outputs, only
            // the version is used.
            CacheEntry entry = cache.GetCacheEntry(key, null, null, ref lockId, ref lockDate, TimeSpan.Zero, LockAccessType.IGNORE_LOCK, KeyValueCommand.NewContext(), ref version);
            ValueResponse value = new ValueResponse();
            UserBinaryObject data = entry == null ? null : entry.Value as UserBinaryObject;
            // A missing entry, or a value that is not a UserBinaryObject, yields an empty value
            // with found left false and no cacheItemInfo on the response.
            if (data == null) return value;

            value.found = true;
            // An entry with no flag reports flag 0.
            value.flag = entry.Flag != null ? entry.Flag.Data : 0;
            // A counter's item carries the counter's value, which the client's counter reads.
            if (entry is Caching.DataTypes.Counter.CounterEntry counter)
                value.data.Add(BitConverter.GetBytes(counter.CounterValue));
            else
                value.data.AddRange(data.DataList);
            value.version = version;
            CacheItemInfo info = new CacheItemInfo { entryType = (int)entry.Type, typeName = entry.ObjectType, group = entry.GroupInfo?.Group, subGroup = entry.GroupInfo?.SubGroup };
            // A plain hint is walked as a one-element array, and each hint of an aggregate is
            // walked in turn. A fixed hint sets the absolute ticks and an idle hint sets the
            // sliding ticks. A later hint of the same kind overwrites an earlier one, and other
            // kinds leave both fields unset.
            foreach (ExpirationHint hint in entry.ExpirationHint is AggregateExpirationHint aggregate ? aggregate.Hints : new[] { entry.ExpirationHint })
            {
                if (hint is FixedExpiration fixedExpiration) info.absExpiration = fixedExpiration.AbsoluteTime.Ticks;
                else if (hint is IdleExpiration idleExpiration) info.sldExpiration = idleExpiration.SlidingTime.Ticks;
            }
            // The item info goes on the outer Response, while the returned value is stored in
            // response.value by ExecuteCommand.
            response.cacheItemInfo = info;
            return value;
        }
    }
}
