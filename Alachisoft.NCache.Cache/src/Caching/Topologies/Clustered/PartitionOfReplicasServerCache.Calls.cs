/*
 * Sends cache operations to the cluster members that own keys and gathers their answers, and also
 * answers a few incoming operations locally. Each Clustered_* method packs its operands into a
 * Function in a fixed order under an OpCodes value. A single-owner call goes through
 * Cluster.SendMessage with GetFirstResponse, while a multi-member call goes through
 * Cluster.Multicast with GET_ALL. Replies come back as plain values, Hashtables or
 * OperationResponse objects whose SerializablePayload carries the entry and whose UserPayload
 * carries the value bytes, which EntryOf or the remove path joins back together. Multi-member
 * reads run through Replies, which GroupReplies and the enumerator build on. The handle* methods
 * unpack an object[] operand by position and call the local cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NGroups.Blocks;
using Alachisoft.NGroups.Util;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The calls this member makes on the member that owns a key (their operands as the pieces'
    /// handle* methods read them), and the handlers of the calls no piece answers.
    /// </summary>
    internal partial class PartitionOfReplicasServerCache
    {
        #region /                 --- calls on the owner of a key ---           /

        /// <summary>
        /// Operands go in the order key, entry, taskId, context, and the owner reads them by that
        /// position. Any reply other than a CacheAddResult, null included, turns into
        /// CacheAddResult.Failure.
        /// </summary>
        private CacheAddResult Clustered_Add(Address dest, object key, CacheEntry cacheEntry, string taskId, OperationContext operationContext)
        {
            object reply = Cluster.SendMessage(dest, new Function((byte)OpCodes.Add, new object[] { key, cacheEntry, taskId, operationContext }), GetFirstResponse, false, Priority.Normal);
            return reply is CacheAddResult result ? result : CacheAddResult.Failure;
        }

        /// <summary>
        /// Shares OpCodes.Add with the single-key overload; only the operand shape differs, with
        /// arrays in place of one key and entry. A reply that is not a Hashtable gives null.
        /// </summary>
        private Hashtable Clustered_Add(Address dest, object[] keys, CacheEntry[] cacheEntries, string taskId, OperationContext operationContext)
        {
            return Cluster.SendMessage(dest, new Function((byte)OpCodes.Add, new object[] { keys, cacheEntries, taskId, operationContext }), GetFirstResponse, false, Priority.Normal) as Hashtable;
        }

        private bool Clustered_Add(Address dest, object key, ExpirationHint eh, OperationContext operationContext)
        {
            // The pattern match makes anything but a boxed true, including null or a non-bool
            // reply, read as false.
            return Cluster.SendMessage(dest, new Function((byte)OpCodes.AddHint, new object[] { key, eh, operationContext }), GetFirstResponse, false, Priority.Normal) is bool added && added;
        }

        private bool Clustered_Add(Address dest, object key, CacheSyncDependency syncDependency, OperationContext operationContext)
        {
            // Same reply rule as the hint overload: only a boxed true counts as added.
            return Cluster.SendMessage(dest, new Function((byte)OpCodes.AddSyncDependency, new object[] { key, syncDependency, operationContext }), GetFirstResponse, false, Priority.Normal) is bool added && added;
        }

        /// <summary>The keys of this member first, then those of the other members; values are read as they are asked for.</summary>
        private IDictionaryEnumerator Clustered_GetEnumerator(ArrayList dests, IDictionaryEnumerator localEnumerator)
        {
            // The local enumerator is drained completely here, so the caller's enumerator is spent
            // after this call.
            ArrayList keys = new ArrayList();
            while (localEnumerator.MoveNext()) keys.Add(localEnumerator.Key);
            // The KeyList function carries excludeSelf true, so Replies drops the local address
            // and this member's keys are not gathered twice; only received replies that are
            // IEnumerable add keys.
            foreach (Rsp reply in Replies(dests, new Function((byte)OpCodes.KeyList, null, true)))
                if (reply.Value is IEnumerable found)
                    foreach (object key in found) keys.Add(key);
            // Only keys are held at this point; the lazy enumerator is given the combined key
            // array and the local address and fetches values later.
            return new LazyPartitionedKeysetEnumerator(this, keys.ToArray(), Cluster.LocalAddress, false);
        }

        private CacheInsResultWithEntry Clustered_Insert(Address dest, object key, CacheEntry cacheEntry, ulong version, string taskId, bool getResult, object lockId, LockAccessType accessType, OperationContext operationContext)
        {
            // The version goes last, after the context, so the owner's reader must take it from
            // that position.
            Function func = new Function((byte)OpCodes.Insert, new object[] { key, cacheEntry, taskId, getResult, lockId, accessType, operationContext, version });
            Alachisoft.NGroups.OperationResponse response = Cluster.SendMessage(dest, func, GetFirstResponse, false, Priority.Normal) as Alachisoft.NGroups.OperationResponse;
            // A reply that is not an OperationResponse, or whose payload is not a
            // CacheInsResultWithEntry, gives null.
            return response?.SerializablePayload as CacheInsResultWithEntry;
        }

        private Hashtable Clustered_Insert(Address dest, object[] keys, CacheEntry[] cacheEntries, string taskId, OperationContext operationContext)
        {
            return Cluster.SendMessage(dest, new Function((byte)OpCodes.Insert, new object[] { keys, cacheEntries, taskId, operationContext }), GetFirstResponse, false, Priority.Normal) as Hashtable;
        }

        private CacheEntry Clustered_Remove(Address dest, object key, ItemRemoveReason ir, Notifications notification, string taskId, string providerName, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            // The single-key operand order differs from the bulk remove: lockId, accessType and
            // version sit between taskId and providerName.
            Function func = new Function((byte)OpCodes.Remove, new object[] { key, ir, notify, notification, taskId, lockId, accessType, version, providerName, operationContext });
            Alachisoft.NGroups.OperationResponse response = Cluster.SendMessage(dest, func, GetFirstResponse, false, Priority.Normal) as Alachisoft.NGroups.OperationResponse;
            CacheEntry entry = response?.SerializablePayload as CacheEntry;
            // The owner returns the entry without its value and ships the value bytes in
            // UserPayload. The value is rebuilt only when both the entry and the bytes are
            // present; otherwise the entry is returned as it came.
            if (entry != null && response.UserPayload != null)
                entry.Value = UserBinaryObject.CreateUserBinaryObject((ICollection<byte[]>)response.UserPayload);
            return entry;
        }

        private Hashtable Clustered_Remove(Address dest, object[] keys, ItemRemoveReason ir, Notifications notification, string taskId, string providerName, bool notify, OperationContext operationContext)
        {
            Function func = new Function((byte)OpCodes.Remove, new object[] { keys, ir, notify, notification, taskId, providerName, operationContext });
            Alachisoft.NGroups.OperationResponse response = Cluster.SendMessage(dest, func, GetFirstResponse, false, Priority.Normal) as Alachisoft.NGroups.OperationResponse;
            // The bulk remove keeps only the Hashtable payload and does not rebuild values from
            // UserPayload.
            return response?.SerializablePayload as Hashtable;
        }

        private void Clustered_Touch(Address dest, List<string> keys, OperationContext operationContext)
        {
            // The reply is discarded; the call only waits for the first response before returning.
            Cluster.SendMessage(dest, new Function((byte)OpCodes.Touch, new object[] { keys, operationContext }), GetFirstResponse, false, Priority.Normal);
        }

        private EnumerationDataChunk Clustered_GetNextChunk(Address dest, EnumerationPointer pointer, OperationContext operationContext)
        {
            return Cluster.SendMessage(dest, new Function((byte)OpCodes.GetNextChunk, new object[] { pointer, operationContext }), GetFirstResponse, false, Priority.Normal) as EnumerationDataChunk;
        }

        /// <summary>Asks the coordinator to even the data out; the partition's coordinator starts a transfer that balances its buckets.</summary>
        private void Clustered_BalanceDataLoad(Address coordinator, Address subCoordinator)
        {
            // The message goes to the sub-coordinator and carries the coordinator's address as its
            // sole operand.
            Cluster.SendMessage(subCoordinator, new Function((byte)OpCodes.BalanceDataLoad, coordinator), GetFirstResponse, false, Priority.Normal);
        }

        /// <summary>Whether any of the members (all, given null) is moving buckets.</summary>
        private bool Clustered_InStateTransfer(ArrayList dests)
        {
            // A null list widens the request to every server in Cluster.Servers.
            RspList replies = Cluster.Multicast(dests ?? Cluster.Servers, new Function((byte)OpCodes.InStateTransfer, null, true), GroupRequest.GET_ALL, false);
            for (int i = 0; i < replies.size(); i++)
            {
                Rsp reply = (Rsp)replies.elementAt(i);
                // Replies that were not received, or that are not a bool, are skipped, so a silent
                // member counts as not transferring. For example, replies of false, true and
                // not-received give true at the second reply.
                if (reply.Received && reply.Value is bool inTransfer && inTransfer) return true;
            }
            return false;
        }

        /// <summary>Reads the key on the first of the members that holds it.</summary>
        private CacheEntry Clustered_Get(ArrayList dests, object key, bool excludeSelf, OperationContext operationContext)
        {
            // The list is cloned so that removing the local address does not change the caller's
            // list.
            ArrayList members = (ArrayList)dests.Clone();
            if (excludeSelf) members.Remove(Cluster.LocalAddress);
            // The read is sent with LockAccessType.IGNORE_LOCK and version 0, with DateTime.Now in
            // the third position.
            Function func = new Function((byte)OpCodes.Get, new object[] { key, null, DateTime.Now, LockAccessType.IGNORE_LOCK, 0UL, null, operationContext });
            RspList replies = Cluster.Multicast(members, func, GroupRequest.GET_ALL, false);
            // Responses are validated before any of them is read, so a failing reply is dealt with
            // by ClusterHelper before this loop runs.
            ClusterHelper.ValidateResponses(replies, null, Name, false);
            for (int i = 0; i < replies.size(); i++)
            {
                Rsp reply = (Rsp)replies.elementAt(i);
                CacheEntry entry = EntryOf(reply.Value as Alachisoft.NGroups.OperationResponse);
                // The first non-null entry in reply order wins, and later replies are ignored. If
                // no member has the key, the result is null.
                if (entry != null) return entry;
            }
            return null;
        }

        /// <summary>The entry of a reply whose payload starts with the entry sent without its value.</summary>
        private static CacheEntry EntryOf(Alachisoft.NGroups.OperationResponse response)
        {
            // The null-conditional chain gives null for a missing response or for a payload that
            // is not an object[]; element 0 holds the entry.
            CacheEntry entry = (response?.SerializablePayload as object[])?[0] as CacheEntry;
            if (entry != null && response.UserPayload != null)
                entry.Value = UserBinaryObject.CreateUserBinaryObject((ICollection<byte[]>)response.UserPayload);
            return entry;
        }

        private CacheEntry Clustered_GetGroup(Address dest, object key, string group, string subGroup, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            // lockId, lockDate and version are sent as the caller's current values and then
            // overwritten from the reply.
            Function func = new Function((byte)OpCodes.GetGroup, new object[] { key, group, subGroup, lockId, lockDate, accessType, version, lockExpiration, operationContext });
            Alachisoft.NGroups.OperationResponse response = Cluster.SendMessage(dest, func, GetFirstResponse, false, Priority.Normal) as Alachisoft.NGroups.OperationResponse;
            object[] result = response?.SerializablePayload as object[];
            if (result == null) return null;
            // Payload positions 1 to 3 hold the lock id, lock date and version. They are written
            // back whenever the payload is an array, even if element 0 holds no entry. When there
            // is no array, the ref arguments keep their values and the method returns null.
            lockId = result[1];
            lockDate = (DateTime)result[2];
            version = (ulong)result[3];
            return EntryOf(response);
        }

        /// <summary>The keys of a group on the given members, together.</summary>
        private ArrayList Clustered_GetGroupKeys(ArrayList dests, string group, string subGroup, OperationContext operationContext, bool excludeSelf)
        {
            ArrayList keys = new ArrayList();
            // excludeSelf is passed as the Function's third argument, which Replies reads back as
            // func.ExcludeSelf.
            foreach (object reply in GroupReplies(dests, new Function((byte)OpCodes.GetKeys, new object[] { group, subGroup, operationContext }, excludeSelf)))
                if (reply is ICollection found) keys.AddRange(found);
            return keys;
        }

        /// <summary>The items of a group on the given members, together.</summary>
        private HashVector Clustered_GetGroupData(ArrayList dests, string group, string subGroup, OperationContext operationContext, bool excludeSelf)
        {
            HashVector data = new HashVector();
            foreach (object reply in GroupReplies(dests, new Function((byte)OpCodes.GetData, new object[] { group, subGroup, operationContext }, excludeSelf)))
                if (reply is IDictionary found)
                    foreach (DictionaryEntry item in found) data[item.Key] = item.Value;
            return data;
        }

        /// <summary>The values the members answered, the members' failures thrown.</summary>
        private ArrayList GroupReplies(ArrayList dests, Function func)
        {
            ArrayList values = new ArrayList();
            // Each received reply's Value is added as is, null included; the callers filter by
            // type.
            foreach (Rsp reply in Replies(dests, func)) values.Add(reply.Value);
            return values;
        }

        /// <summary>The replies received from the given members (the caller too unless the function excludes it).</summary>
        private ArrayList Replies(ArrayList dests, Function func)
        {
            // Cloning keeps the caller's list intact when the local address is removed.
            ArrayList members = (ArrayList)dests.Clone();
            if (func.ExcludeSelf) members.Remove(Cluster.LocalAddress);
            RspList replies = Cluster.Multicast(members, func, GroupRequest.GET_ALL, false);
            ClusterHelper.ValidateResponses(replies, null, Name, false);
            ArrayList received = new ArrayList();
            for (int i = 0; i < replies.size(); i++)
            {
                Rsp reply = (Rsp)replies.elementAt(i);
                // Members that sent no reply drop out silently after validation, so the result can
                // hold fewer replies than there were destinations.
                if (reply.Received) received.Add(reply);
            }
            return received;
        }

        #endregion

        #region /                 --- handlers no piece holds ---           /

        private object handleIsLocked(object info)
        {
            // The operand is { key, context }. The reply is { locked, lockId, lockDate }.
            object[] args = (object[])info;
            CacheEntry entry = Local_Get(args[0], (OperationContext)args[1]);
            // A missing key is answered like an unlocked one: false, a null lock id and the
            // current time.
            if (entry == null || !entry.IsItemLocked()) return new object[] { false, null, DateTime.Now };
            return new object[] { true, entry.LockId, entry.LockDate };
        }

        /// <summary>Whether every bucket of the operand (bucket ids) has its data loaded from the persistence store.</summary>
        private object handleAreBucketsLoaded(object info)
        {
            // An empty bucket list passes the loop and answers true; the first bucket that is not
            // loaded answers false at once.
            foreach (int bucketId in (ICollection)info)
                if (!InternalCache.IsBucketLoaded(bucketId)) return false;
            return true;
        }

        private object handleGetTag(object info)
        {
            // Operand positions: tags, comparison type, context.
            object[] args = (object[])info;
            return _internalCache.GetTagData((string[])args[0], (TagComparisonType)args[1], (OperationContext)args[2]);
        }

        private object handleSearch(object info)
        {
            // Operand positions: query text, query values, context.
            object[] args = (object[])info;
            return _internalCache.Search((string)args[0], (IDictionary)args[1], (OperationContext)args[2]);
        }

        private object handleSearchEntries(object info)
        {
            // Same operand layout as handleSearch, but it returns entries rather than keys.
            object[] args = (object[])info;
            return _internalCache.SearchEntries((string)args[0], (IDictionary)args[1], (OperationContext)args[2]);
        }

        private object handleDeleteQuery(object info)
        {
            // Operand positions: query, values, two bool flags, the remove reason, then the
            // context.
            object[] args = (object[])info;
            return _internalCache.DeleteQuery((string)args[0], (IDictionary)args[1], (bool)args[2], (bool)args[3], (ItemRemoveReason)args[4], (OperationContext)args[5]);
        }

        /// <summary>The replica refreshes the expiration indices of the keys the owner read.</summary>
        private object handleUpdateIndex(object info)
        {
            // Two operand shapes are accepted. { keys, context } uses the sent context, while
            // anything else is passed on whole with a new CacheOperation context. For example, a
            // bare key array becomes the first argument unchanged.
            object[] args = info as object[];
            if (args != null && args.Length > 1 && args[1] is OperationContext context)
                _internalCache.UpdateIndices(args[0], context);
            else
                _internalCache.UpdateIndices(info, new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));
            // The replica sends no value back.
            return null;
        }

        /// <summary>The clients connected only to a member that left are gone for this cache's modules too.</summary>
        private void RaiseModulesOfDeadClientEvent(List<string> clients)
        {
            // The client list is handed as is to the cache root.
            _context.CacheRoot.OnModuleClientsDisconnected(clients);
        }

        /// <summary>A member pulls a module's bucket; modules keep no buckets in this build (their transfer stands under CLUSTER_LAYER), so none is sent.</summary>
        private object handleTransferModuleBucket(Address src, object info)
        {
            // Neither src nor info is read; a null reply is the whole answer.
            return null;
        }

        /// <summary>No map-reduce task runs on a member in this build: a member change leaves none to reschedule.</summary>
        private void HandleMapReduceOperation(MapReduceOperation operation)
        {
            // Nothing is done beyond an info-level log line, and that line is written only when
            // info logging is enabled.
            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServer.HandleMapReduceOperation", operation.OpCode + ": no map-reduce task runs here");
        }

        /// <summary>This member's statistics, as the coordinator gathers them.</summary>
        private object handleReqStatus()
        {
            // Returns _stats.LocalNode itself; no new snapshot is built.
            return _stats.LocalNode;
        }

        #endregion
    }
}
