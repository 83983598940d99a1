using System.Runtime.CompilerServices;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class ClusterService
    {
        /// <summary>
        /// The cluster layer's counters (Cluster ops/sec, bytes sent and received, queue counts). The
        /// cluster layer keeps none yet, so this is null and the cache's collectors report no cluster
        /// counters.
        /// </summary>
        public ClusterStatsCollector StatsCollector
        {
            get { return null; }
        }
    }

    /// <summary>The counters of a cluster member's channel, read by their performance counter names.</summary>
    internal abstract class ClusterStatsCollector
    {
        /// <summary>The counter's value; negative when the channel has no such counter.</summary>
        public abstract double GetCounterValue(string counterName);

        /// <summary>The cluster's operations per second under the counter's name; null when it is not kept.</summary>
        public abstract StrongBox<double> GetClusterOpsPerSec(string counterName);
    }
}
