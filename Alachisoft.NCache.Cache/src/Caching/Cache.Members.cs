using System.Collections;
using Alachisoft.NCache.Caching.Topologies.Clustered;

namespace Alachisoft.NCache.Caching
{
    public partial class Cache
    {
        /// <summary>The members (cluster addresses) of a clustered cache; none for a local one.</summary>
        public ArrayList ActiveServers
        {
            get { return (_context.CacheImpl as ClusterCacheBase)?.Cluster.Servers ?? new ArrayList(); }
        }
    }
}
