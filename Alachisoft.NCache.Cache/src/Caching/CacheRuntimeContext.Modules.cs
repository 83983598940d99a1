using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Extensibility.Statistics;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>The caching modules the cache loaded from its configuration.</summary>
        public CachingModuleManager CachingModuleManager { get; set; }

        /// <summary>The counters of the cache's caching modules.</summary>
        public ICachingModuleStatisticCounter ModulePerfStatsColl { get; set; }

        /// <summary>Runs the cache's periodic tasks, such as publishing module counters.</summary>
        public TimeScheduler TimeSched { get; set; }

        /// <summary>Where counters are published; null when nothing collects them.</summary>
        public MetricsPublisher MetricsPublisher { get; set; }

        /// <summary>True on the replica of a partition started as its mirror; a local cache is none.</summary>
        public bool IsStartedAsMirror { get; set; }

        public bool IsClusteredImpl
        {
            get { return CacheImpl is Topologies.Clustered.ClusterCacheBase; }
        }

        /// <summary>
        /// The topology by the configuration's name: a local cache, a partition-of-replicas cache (by
        /// the name the caching modules give it), or another one of a cluster.
        /// </summary>
        public CacheTopology CacheTopology
        {
            get
            {
                if (CacheRoot.Configuration.CacheType != "clustered-cache") return CacheTopology.Local;
                return CacheRoot.Configuration.Topology == "partitioned-replica" ? CacheTopology.PartitionedReplicas : CacheTopology.Clustered;
            }
        }

        /// <summary>The cache keeps its values in the binary form its socket server hands out.</summary>
        public Caching.IDataFormatService CachingSubSystemDataService
        {
            get { return CacheRoot.SocketServerDataService; }
        }
    }
}
