using System.Collections;
using System.Threading;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Copies the buckets of this member's partition from the member that holds them, as a replica
    /// does: no bucket changes hands, so nothing is locked, announced or released to the others,
    /// and the holder keeps its data; the copied buckets only start to serve here.
    /// </summary>
    internal class StateTrxfrForReplicaTask : StateTransferTask
    {
        protected DistributionManager _distMgr;

        public StateTrxfrForReplicaTask(ClusterCacheBase parent, DistributionManager distMgr, Address localAdd) : base(parent, localAdd)
        {
            _distMgr = distMgr;
            _trasferType = StateTxfrResponder.DIFFERENTIAL_STATE_TXFR_REQ;
        }

        protected override string Name
        {
            get { return "StateTrxfrForReplicaTask"; }
        }

        /// <summary>
        /// A partition's holder takes the buckets its replica kept for it, after a leave, as any
        /// member takes a bucket: locked, announced and released to all; the replica keeps its copy.
        /// </summary>
        private bool IsHolder
        {
            get { return !((PartitionOfReplicasServerCache)_parent).IsStartedAsMirror; }
        }

        /// <summary>
        /// A replica copies a bucket once its holder has it: a holder still taking the bucket answers
        /// with nothing, and the replica would drop the items it keeps for the holder to take.
        /// </summary>
        protected override StateTxfrInfo TransferData(ArrayList bucketIds, Address owner, bool sparsedBuckets)
        {
            // A few seconds at most: a view made before the holder took the bucket may never show it taken here.
            for (int waited = 0; waited < 3000 && !IsHolder && !_parent.HasDisposed && _distMgr.InstalledHashMap?[(int)bucketIds[0]] is HashMapBucket bucket
                && owner.Equals(bucket.TempAddress) && !owner.Equals(bucket.PermanentAddress) && _parent.Cluster.Members.Contains(bucket.PermanentAddress); waited += 100)
                Thread.Sleep(100);
            return base.TransferData(bucketIds, owner, sparsedBuckets);
        }

        protected override Hashtable AcquireLockOnBuckets(ArrayList buckets)
        {
            if (IsHolder) return base.AcquireLockOnBuckets(buckets);
            Hashtable result = new Hashtable();
            result[BucketLockResult.LockAcquired] = buckets;
            return result;
        }

        protected override void AnnounceStateTransfer(ArrayList buckets)
        {
            if (IsHolder) base.AnnounceStateTransfer(buckets);
        }

        protected override void ReleaseBuckets(ArrayList bucketIds)
        {
            if (IsHolder)
            {
                base.ReleaseBuckets(bucketIds);
                return;
            }
            foreach (int bucketId in bucketIds)
            {
                HashMapBucket bucket = _distMgr.GetBucketForWait(bucketId, _localAddress);
                if (bucket != null) bucket.Status = BucketStatus.Functional;
            }
        }

        /// <summary>All members learn that this replica holds the buckets, so a coordinator that leaves has its buckets fetched from here.</summary>
        protected override void AcknowledgeStateTransferCompleted(Address owner, ArrayList buckets)
        {
            if (!IsHolder) _parent.Cluster.Broadcast(new Function((byte)ClusterCacheBase.OpCodes.ReplicaBucketsCopied, buckets), GroupRequest.GET_ALL, false, Priority.Normal);
        }
    }
}
