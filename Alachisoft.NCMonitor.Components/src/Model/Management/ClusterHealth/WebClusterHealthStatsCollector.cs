using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCMonitor.Components.Model.Management.ClusterHealth
{
    /// <summary>
    /// The cluster health collector of a web dashboard, which holds its own cluster manager
    /// rather than the process-wide one.
    /// </summary>
    public class WebClusterHealthStatsCollector : ClusterHealthStatsCollector
    {
        private readonly ClusterManager _clusterManager;

        public WebClusterHealthStatsCollector(ServerNode node, ClusterManager clusterManager) : base(node, clusterManager.Name)
        {
            _clusterManager = clusterManager;
        }

        protected override ClusterManager Manager
        {
            get { return _clusterManager; }
        }
    }
}
