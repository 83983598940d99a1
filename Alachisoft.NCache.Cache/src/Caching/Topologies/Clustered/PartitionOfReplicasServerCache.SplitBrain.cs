using Alachisoft.NCache.Config.Dom;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// Split-brain recovery of a member whose cluster settings name <c>split-brain-recovery</c>:
    /// its cluster-split manager starts once the member has joined and stops with it. A replica has
    /// none; its process's member speaks for the server.
    /// </summary>
    internal partial class PartitionOfReplicasServerCache
    {
        private ClusterSplitManager _clusterSplitManager;

        private void StartClusterSplitManager()
        {
            ClusterSplitSetting setting = _context.CacheRoot.Configuration.Cluster.SplitBrainRecovery;
            if (_isStartedAsMirror || setting == null) return;
            _clusterSplitManager = new ClusterSplitManager(setting, this, _context);
            _clusterSplitManager.Initilaize();
        }

        private void StopClusterSplitManager()
        {
            _clusterSplitManager?.Dispose();
            _clusterSplitManager = null;
        }
    }
}
