using System.Collections;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The replica's copy of its partition when the cache persists its data: a bucket whose items
    /// the coordinator was still loading from the persistence store is copied again once loaded.
    /// </summary>
    internal class StateTrxfrReplicaTaskForPersistence : StateTrxfrForReplicaTask
    {
        public StateTrxfrReplicaTaskForPersistence(ClusterCacheBase parent, DistributionManager distMgr, Address localAdd)
            : base(parent, distMgr, localAdd)
        {
            ThrowErrroOnCacheFull = true;
        }

        protected override string Name
        {
            get { return "StateTrxfrReplicaTaskForPersistence"; }
        }

        /// <summary>The coordinator has loaded the bucket's items: they are copied here.</summary>
        public void OnBucketLoaded(int bucketId)
        {
            ArrayList loaded = new ArrayList();
            ArrayList mine = _distMgr.GetBucketsList(_localAddress);
            if (mine != null)
                foreach (HashMapBucket bucket in mine)
                    if (bucket.BucketId == bucketId) loaded.Add(bucket.Clone());
            if (loaded.Count > 0) DoStateTransfer(loaded, false);
        }
    }
}
