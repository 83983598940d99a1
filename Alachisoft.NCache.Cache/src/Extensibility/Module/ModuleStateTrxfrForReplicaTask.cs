/*
 * Transfers module buckets toward a replicated or mirrored peer by overriding the hooks of the
 * base ModuleStateTransferTask. It sets the transfer type to 2 and reports itself as a sync
 * replica. Bucket selection may block until the owner's copy of a bucket is ready. Locking is
 * skipped, and the end and acknowledge hooks do nothing. Once the transfer finishes, a node that
 * is not coordinator of its current sub-cluster drops its extra buckets.
 */
using System;
using System.Threading;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;
using System.Collections;
using Alachisoft.NCache.Common.Stats;

namespace Alachisoft.NCache.Extensibility.Module
{
    /// <summary>
    /// This task will initiate the state transfer toward a replicated/mirrored corespondant. Thus, both nodes will always be up-to-date.
    /// </summary>
    /// <remarks>
    /// Contains methods for Buckets state transfer.
    /// </remarks>
    internal class ModuleStateTrxfrForReplicaTask : ModuleStateTransferTask
    {
        protected Caching.Topologies.Clustered.DistributionManager _distMgr;

        public ModuleStateTrxfrForReplicaTask(
            CacheContext cacheContext,
            Caching.Topologies.Clustered.DistributionManager distMgr
        ) : base(cacheContext)
        {
            _distMgr = distMgr;
            _trasferType = 2;
        }

        protected override string Name
        {
            get { return "ModuleStateTrxfrForReplicaTask"; }
        }

        protected override bool IsSyncReplica
        {
            get { return true; }
        }

        protected override void EndBucketsStateTxfr(ArrayList buckets)
        {
        }

        /// <summary>
        /// Makes at most three passes, each time with the same index. A pass returns at once when
        /// there is no distribution manager, the base reports end, the node was not started as
        /// mirror, or the distribution manager says the owner's bucket is functional. If the owner
        /// is an active server, the pass first waits for bucket status 4 when the module reports
        /// the bucket not functional there, then returns. Otherwise it sleeps 5 seconds. After
        /// three sleeps (about 15 seconds) the last info is returned anyway.
        /// </summary>
        public override BucketTxfrInfo GetBucketsForTxfr(int index = 0)
        {
            int count = 0;
            BucketTxfrInfo info;

            do
            {
                info = base.GetBucketsForTxfr(index);
                if (_distMgr == null || info.end)
                {
                    return info;
                }
                if (_cacheContext.NCacheLog.IsInfoEnabled)
                {
                    _cacheContext.NCacheLog.Info(Name + ".GetBucketsForTxfr", " Waiting for " + info.bucketIds[0] + "; Owner; " + info.owner);
                }

                if (!_cacheContext.CacheRuntimeContext.IsStartedAsMirror ||
                    _distMgr.IsBucketFunctional(info.owner, (int)info.bucketIds[0]))
                {
                    return info;
                }

                if (_cacheContext.CacheImpl.Cluster.ActiveServers.Contains(info.owner))
                {
                    if (!_cacheContext.CacheImpl.IsModuelBucketFunctional(info.owner,
                        _cacheContext.CachingModule.Name, (int)info.bucketIds[0]))
                        _distMgr.WaitForBucketStatus((int)info.bucketIds[0], 4, info.owner);
                    return info;
                }

                Thread.Sleep(TimeSpan.FromSeconds(5));
                count += 1;

            } while (count < 3);

            return info;
        }

        /// <summary>
        /// Takes no lock at all: LockAcquired maps to null and the whole input list is placed under
        /// OwnerChanged.
        /// </summary>
        protected override Hashtable AcquireLockOnBuckets(ArrayList buckets)
        {
            return new Hashtable
            {
                [BucketLockResult.LockAcquired] = null,
                [BucketLockResult.OwnerChanged] = buckets
            };
        }

        public override void AcknowledgeStateTransferCompleted(Address owner, ArrayList buckets)
        {
        }

        protected override void FinalizeStateTransfer()
        {
            // Only a node that is not coordinator of the replication manager's current sub-cluster
            // removes extra buckets; the coordinator keeps them.
            if (!_cacheContext.CachingModule.ReplicationMgr.CurrentSubCluster.IsCoordinator(_cacheContext.ClusterInfo
                    .LocalAddress))
            {
                _cacheContext.CachingModule.RemoveExtraBuckets();
            }
        }
    }
}
