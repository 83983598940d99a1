using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The base of the partition-of-replicas topology. The cluster is split into partitions
    /// (subgroups): in each, one member holds the partition's buckets and another keeps a replica
    /// of them. This layer keeps the partitions, answers the bucket transfers between members
    /// (lock, announce, chunks, release, acknowledgement) and carries the operations the
    /// asynchronous replicator sends to the replica.
    /// </summary>
    internal abstract partial class PartitionOfReplicasCacheBase : PartitionedCommonBase
    {
        /// <summary>The partitions by name, each a <see cref="SubCluster"/>.</summary>
        protected IDictionary _subgroups = Hashtable.Synchronized(new Hashtable());

        /// <summary>The name of the partition this member belongs to.</summary>
        protected string _subgroupid;

        /// <summary>The corresponder serving each member that pulls buckets from this one.</summary>
        protected Hashtable _corresponders;

        protected AsyncItemReplicator asyncReplicator;

        /// <summary>The replica of this member's partition, on its coordinator; null elsewhere.</summary>
        protected Address otherReplica;

        /// <summary>Bucket ids released to the member that holds them now, until a view shows it.</summary>
        protected readonly Hashtable _releasedBuckets = new Hashtable();

        /// <summary>Bucket ids a replica has copied, to the replica, until a view shows it (guarded by the lock of the releases).</summary>
        protected readonly Hashtable _copiedBuckets = new Hashtable();

        protected PartitionOfReplicasCacheBase(IDictionary properties, ICacheEventsListener listener, CacheRuntimeContext context, IClusterEventsListener clusterListener)
            : base(properties, listener, context, clusterListener)
        {
        }

        public IDictionary SubGroups
        {
            get { return _subgroups; }
            set { _subgroups = value; }
        }

        /// <summary>The partition this member belongs to, or null while it is unknown.</summary>
        public SubCluster CurrentSubCluster
        {
            get { return _subgroupid == null ? null : _subgroups[_subgroupid] as SubCluster; }
        }

        /// <summary>
        /// The partitions after <paramref name="address"/> joined or left. A partition keeps its
        /// object while it has members, so one that did not change compares equal.
        /// </summary>
        protected IDictionary ShuffleSubGroups(Address address, NodeIdentity identity, bool joined)
        {
            string name = identity.SubGroupName;
            if (name == null) return _subgroups;
            SubCluster group = _subgroups[name] as SubCluster;
            if (joined)
            {
                if (group == null) _subgroups[name] = group = new SubCluster(name, Cluster.LocalAddress);
                group.OnMemberJoined(address, identity.IsStartedAsMirror);
            }
            else
            {
                // A replica the ring filed under another partition leaves that one.
                foreach (SubCluster left in new ArrayList(_subgroups.Values))
                    if (left.Members.Contains(address) && left.OnMemberLeft(address)) _subgroups.Remove(left.Name);
            }
            return _subgroups;
        }

        #region /                 --- State transfer, answered ---           /

        /// <summary>
        /// On the coordinator: puts the buckets under transfer to the member that asked, if they
        /// still go to it. Operand: { bucket ids, the member that takes them }.
        /// </summary>
        protected Hashtable handleLockBuckets(object info)
        {
            object[] args = (object[])info;
            if (!Cluster.IsCoordinator)
            {
                Context.NCacheLog.Error("PoRCacheBase.handleLockBuckets", "a lock request reached a member that is not the coordinator");
                return null;
            }
            return DistributionMgr.LockBuckets((ArrayList)args[0], (Address)args[1]);
        }

        /// <summary>The buckets move to <paramref name="src"/> now.</summary>
        protected void handleAnnounceStateTransfer(object info, Address src)
        {
            DistributionMgr.ChangeBucketStatusToStateTransfer((ArrayList)info, src);
        }

        /// <summary>The buckets are on <paramref name="src"/> now.</summary>
        protected void handleReleaseBuckets(object info, Address src)
        {
            lock (_releasedBuckets)
            {
                foreach (int bucketId in (ArrayList)info) _releasedBuckets[bucketId] = src;
                DistributionMgr.ReleaseBuckets((ArrayList)info, src);
            }
        }

        /// <summary>All members find the buckets on this member now.</summary>
        protected void ReleaseBuckets(ArrayList bucketIds)
        {
            Cluster.Broadcast(new Function((byte)OpCodes.ReleaseBuckets, bucketIds, false), GroupRequest.GET_ALL, false, Priority.High);
        }

        /// <summary>
        /// The next chunk of a bucket for the member that pulls it. Operand: { bucket ids, kind of
        /// transfer, sparsed, id of the chunk expected, balancing }.
        /// </summary>
        protected StateTxfrInfo handleTransferBucket(Address src, object info)
        {
            object[] args = (object[])info;
            byte transferType = (byte)args[1];
            StateTxfrCorresponder corresponder;
            lock (this)
            {
                if (_corresponders == null) _corresponders = new Hashtable();
                corresponder = _corresponders[src] as StateTxfrCorresponder;
                if (corresponder == null)
                {
                    // A persisted cache's buckets go with the changes its store has not written yet.
                    if (transferType == StateTxfrResponder.PARTITIAL_STATE_TXFR_REQ && IsPersistenceEnabled)
                        corresponder = new StateTxfrResponderForPersistence(this, DistributionMgr, src, transferType);
                    else
                        corresponder = new StateTxfrCorresponder(this, DistributionMgr, src, transferType);
                    _corresponders[src] = corresponder;
                }
            }
            return corresponder.TransferBucket((ArrayList)args[0], (bool)args[2], (int)args[3]);
        }

        /// <summary><paramref name="src"/> has the buckets: the copy here goes, unless they are this member's again.</summary>
        protected void handleAckStateTxfr(object info, Address src)
        {
            HashedLocalCache store = InternalCache as HashedLocalCache;
            if (store == null) return;
            foreach (int bucketId in (ArrayList)info)
            {
                if (!DistributionMgr.VerifyTemporaryOwnership(bucketId, Cluster.LocalAddress))
                    store.RemoveBucketData(bucketId);
            }
        }

        #endregion

        #region /                 --- Replication to the replica ---           /

        /// <summary>An operation for the replicator: <paramref name="opCode"/> is the OpCode the replica runs it as.</summary>
        protected ReplicationOperation GetReplicationOperation(int opCode, object info, int operationSize, Array userPayLoad, long payLoadSize)
        {
            return new ReplicationOperation(new DictionaryEntry(opCode, info), operationSize, userPayLoad, payLoadSize);
        }

        /// <summary>Sends a batch of the replicator to the replica.</summary>
        public void ReplicateOperations(IList opCodes, IList info, IList userPayLoads, IList compilationInfo, ulong seqId, long viewId)
        {
            Address replica = otherReplica;
            if (replica == null) return;
            Function func = new Function((byte)OpCodes.ReplicateOperations, new object[] { opCodes, info, compilationInfo, seqId, viewId }, true);
            object[] payload = new object[userPayLoads.Count];
            userPayLoads.CopyTo(payload, 0);
            func.UserPayload = payload;
            Cluster.SendMessage(replica, func, GroupRequest.GET_FIRST, false, Priority.High);
        }

        /// <summary>On the replica: runs each operation of a batch as the coordinator's own call would run here.</summary>
        protected object handleReplicateOperations(Address src, object info, object[] userPayload)
        {
            object[] args = (object[])info;
            IList opCodes = (IList)args[0];
            IList operands = (IList)args[1];
            OperationContext.IsReplicationOperation = true;
            try
            {
                for (int i = 0; i < opCodes.Count; i++)
                {
                    Function func = new Function(Convert.ToByte(opCodes[i]), operands[i]);
                    try
                    {
                        HandleClusterMessage(src, func);
                    }
                    catch (Runtime.Exceptions.BucketTransferredException)
                    {
                        // The key's bucket moves to another member, which takes it from the holder; the rest of the batch is still this replica's.
                    }
                }
            }
            finally
            {
                OperationContext.IsReplicationOperation = false;
            }
            return null;
        }

        /// <summary>A replica takes a write of a bucket under transfer only from the member that holds the bucket now.</summary>
        protected bool AllowOperationOnReplicaDuringStateTxfr(string key, Address src)
        {
            if (key == null || DistributionMgr == null) return true;
            return DistributionMgr.VerifyTemporaryOwnership(DistributionMgr.GetBucketId(key), src) || DistributionMgr.IsBucketFunctional(src, key);
        }

        #endregion

        #region /                 --- Local operations ---           /

        protected long Local_Count()
        {
            return _internalCache.Count;
        }

        protected bool Local_Contains(object key, OperationContext operationContext)
        {
            return _internalCache.Contains(key, operationContext);
        }

        protected void Local_Touch(List<string> keys, OperationContext operationContext)
        {
            _internalCache.Touch(keys, operationContext);
        }

        #endregion
    }
}
