/*
 * Routes single-key reads, locks and unlocks to the member that owns the key's bucket. When that
 * member is this one, the work runs in place; otherwise an opcoded Function is sent to it. The
 * public Get, Lock and UnLock loop until they get an answer. On SuspectedException they sleep for
 * _serverFailureWaitTime, and on StateTransferException they wait on DistributionMgr for the key;
 * every retry looks up the owner again. The handle methods are the owner's side, and a successful
 * lock, every unlock and every clear call Replicate after the store changes. Store events pass
 * unchanged to Listener when one is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Events;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The item calls no other piece holds: read, presence, removal, clear and locks, each run on
    /// the member that owns the key's bucket, and the events of this member's store, which go on
    /// to the listener of this cache.
    /// </summary>
    internal partial class PartitionOfReplicasServerCache
    {
        /// <summary>
        /// Size and MaxSize read and write straight through to _internalCache, so they describe
        /// this member's store alone.
        /// </summary>
        public override long Size
        {
            get { return _internalCache.Size; }
        }

        public override long MaxSize
        {
            get { return _internalCache.MaxSize; }
            set { _internalCache.MaxSize = value; }
        }

        /// <summary>
        /// These short overloads pass null for the extra argument of the fuller overload and return
        /// its result as is.
        /// </summary>
        public override bool Contains(object key, OperationContext operationContext)
        {
            return Contains(key, null, operationContext);
        }

        public override bool Add(object key, ExpirationHint eh, OperationContext operationContext)
        {
            return Add(key, null, eh, operationContext);
        }

        public override CacheEntry Remove(object key, ItemRemoveReason ir, bool notify, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            return Remove(key, null, ir, notify, lockId, version, accessType, operationContext);
        }

        public override CacheEntry Get(object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            // The owner is looked up on each pass, so a retry after a suspected member or a state
            // transfer goes to whatever owner the lookup gives at that moment.
            while (true)
            {
                Address dest = GetTargetNode(key as string, null);
                try
                {
                    // A null owner becomes OperationFailedException, which neither catch below
                    // handles, so it leaves the loop at once instead of retrying.
                    if (dest == null) throw new OperationFailedException("No member holds the bucket of the key.");
                    if (dest.Equals(Cluster.LocalAddress))
                        return Local_Get(key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
                    return Clustered_Get(dest, key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
                }
                catch (SuspectedException)
                {
                    Thread.Sleep(_serverFailureWaitTime);
                }
                catch (StateTransferException)
                {
                    // DistributionMgr.Wait holds this thread for the key before the next pass
                    // tries again.
                    DistributionMgr.Wait(key, null);
                }
            }
        }

        /// <summary>Reads the key on its owner; the reply is the one <c>handleGet</c> gives.</summary>
        private CacheEntry Clustered_Get(Address dest, object key, ref ulong version, ref object lockId, ref DateTime lockDate, LockExpiration lockExpiration, LockAccessType accessType, OperationContext operationContext)
        {
            // The owner reads these arguments by position, so this order must stay in step with
            // handleGet.
            Function func = new Function((byte)OpCodes.Get, new object[] { key, lockId, lockDate, accessType, version, lockExpiration, operationContext });
            Alachisoft.NGroups.OperationResponse response = Cluster.SendMessage(dest, func, GetFirstResponse, false, Priority.Normal) as Alachisoft.NGroups.OperationResponse;
            // The reply payload is [entry, lockId, lockDate, version]. A null response or payload
            // returns null and leaves every ref argument untouched.
            object[] valuePair = response?.SerializablePayload as object[];
            if (valuePair == null) return null;
            CacheEntry entry = valuePair[0] as CacheEntry;
            // The value's bytes travel apart from the entry in UserPayload and are rebuilt into
            // entry.Value here.
            if (entry != null && response.UserPayload != null)
                entry.Value = UserBinaryObject.CreateUserBinaryObject((ICollection<byte[]>)response.UserPayload);
            lockId = valuePair[1];
            lockDate = (DateTime)valuePair[2];
            version = (ulong)valuePair[3];
            return entry;
        }

        /// <summary>The member that owns the key, when it holds the key; null otherwise.</summary>
        private object Clustered_Contains(Address dest, object key, OperationContext operationContext)
        {
            // GetFirstResponse means the call returns with the owner's single reply rather than
            // waiting on other members.
            return Cluster.SendMessage(dest, new Function((byte)OpCodes.Contains, new object[] { key, operationContext }), GetFirstResponse, false, Priority.Normal);
        }

        private object handleContains(object info)
        {
            object[] args = (object[])info;
            // The address stands for yes and null for no, so a caller reading the raw reply can
            // tell which member answered.
            return Local_Contains(args[0], (OperationContext)args[1]) ? Cluster.LocalAddress : null;
        }

        public override bool Lock(object key, LockExpiration lockExpiration, ref object lockId, ref DateTime lockDate, OperationContext operationContext)
        {
            while (true)
            {
                Address dest = GetTargetNode(key as string, null);
                try
                {
                    if (dest == null) throw new OperationFailedException("No member holds the bucket of the key.");
                    // Both paths yield the same [locked, lockId, lockDate] array, so the unpacking
                    // below serves local and remote locks alike.
                    object[] reply;
                    if (dest.Equals(Cluster.LocalAddress))
                        reply = (object[])handleLock(new object[] { key, lockId, lockDate, lockExpiration, operationContext });
                    else
                        reply = (object[])Cluster.SendMessage(dest, new Function((byte)OpCodes.Lock, new object[] { key, lockId, lockDate, lockExpiration, operationContext }), GetFirstResponse, false, Priority.Normal);
                    lockId = reply[1];
                    lockDate = (DateTime)reply[2];
                    return (bool)reply[0];
                }
                catch (SuspectedException)
                {
                    Thread.Sleep(_serverFailureWaitTime);
                }
                catch (StateTransferException)
                {
                    DistributionMgr.Wait(key, null);
                }
            }
        }

        /// <summary>Locks the key in this member's store; answers whether it was locked, with the lock's id and date.</summary>
        private object handleLock(object info)
        {
            object[] args = (object[])info;
            object lockId = args[1];
            // The id and date are copied into locals so they can be passed by ref; the store's
            // updates go back to the caller through the returned array.
            DateTime lockDate = (DateTime)args[2];
            bool locked = _internalCache.Lock(args[0], (LockExpiration)args[3], ref lockId, ref lockDate, (OperationContext)args[4]);
            // Only a lock that was taken is replicated; a refused lock changes nothing to copy.
            if (locked) Replicate();
            return new object[] { locked, lockId, lockDate };
        }

        public override void UnLock(object key, object lockId, bool isPreemptive, OperationContext operationContext)
        {
            while (true)
            {
                Address dest = GetTargetNode(key as string, null);
                try
                {
                    if (dest == null) throw new OperationFailedException("No member holds the bucket of the key.");
                    // One argument array serves both the local call and the message, in the order
                    // handleUnLock reads by index.
                    object[] args = new object[] { key, lockId, isPreemptive, operationContext };
                    if (dest.Equals(Cluster.LocalAddress))
                        handleUnLock(args);
                    else
                        Cluster.SendMessage(dest, new Function((byte)OpCodes.UnLock, args), GetFirstResponse, false, Priority.Normal);
                    // One successful pass ends the call; only the two caught exceptions lead to
                    // another pass.
                    return;
                }
                catch (SuspectedException)
                {
                    Thread.Sleep(_serverFailureWaitTime);
                }
                catch (StateTransferException)
                {
                    DistributionMgr.Wait(key, null);
                }
            }
        }

        private void handleUnLock(object info)
        {
            object[] args = (object[])info;
            _internalCache.UnLock(args[0], args[1], (bool)args[2], (OperationContext)args[3]);
            // Unlike handleLock, this replicates after every unlock, whatever the store did.
            Replicate();
        }

        /// <summary>Empties the store of every partition.</summary>
        public override void Clear(OperationContext operationContext)
        {
            // The list is cloned so that removing this member's address does not change the
            // cluster's own list of sub-coordinators.
            ArrayList others = (ArrayList)SubCoordinators.Clone();
            others.Remove(Cluster.LocalAddress);
            // This member is cleared first; if that throws, the multicast to the others is never
            // sent.
            handleClear(Cluster.LocalAddress, operationContext);
            // With this member as the only sub-coordinator, nothing is sent. For example, three
            // sub-coordinators leave two addresses to multicast to.
            if (others.Count > 0)
                Cluster.Multicast(others, new Function((byte)OpCodes.Clear, operationContext), GroupRequest.GET_ALL, false);
        }

        private object handleClear(Address src, object info)
        {
            // info carries the OperationContext; null is returned because a clear has no reply
            // value.
            _internalCache.Clear((OperationContext)info);
            Replicate();
            return null;
        }

        private ArrayList SubCoordinators
        {
            get { return Cluster.SubCoordinators; }
        }

        #region /                 --- events of this member's store ---           /

        /// <summary>
        /// Each store event goes to Listener with the same arguments; with no listener set the
        /// event is dropped without error.
        /// </summary>
        public void OnItemAdded(object key, OperationContext operationContext, EventContext eventContext)
        {
            Listener?.OnItemAdded(key, operationContext, eventContext);
        }

        public void OnItemUpdated(object key, OperationContext operationContext, EventContext eventContext)
        {
            Listener?.OnItemUpdated(key, operationContext, eventContext);
        }

        public void OnItemRemoved(object key, object value, ItemRemoveReason reason, OperationContext operationContext, EventContext eventContext)
        {
            Listener?.OnItemRemoved(key, value, reason, operationContext, eventContext);
        }

        public void OnCacheCleared(OperationContext operationContext, EventContext eventContext)
        {
            Listener?.OnCacheCleared(operationContext, eventContext);
        }

        /// <summary>
        /// Poll notifications take the same path, keyed by client id and callback id.
        /// </summary>
        public void OnPollNotify(string clientId, short callbackId, EventTypeInternal eventType)
        {
            Listener?.OnPollNotify(clientId, callbackId, eventType);
        }

        #endregion
    }
}
