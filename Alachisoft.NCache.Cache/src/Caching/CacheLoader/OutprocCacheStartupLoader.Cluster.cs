using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    internal partial class OutprocCacheStartupLoader
    {
        /// <summary>Whether the node a dataset is about to be given to is still in the cluster.</summary>
        private bool AreYouAvailable(Address node)
        {
            ClusterCacheBase cluster = _context.CacheImpl as ClusterCacheBase;
            return cluster != null && cluster.Cluster.IsMember(node);
        }
    }
}
