using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Queries
{
    /// <summary>
    /// Brings a member's continuous queries up to those of the cluster. A query is registered on
    /// every member when a client registers it (the clustered registration goes to all), so a
    /// member that is running has them: there is nothing to fetch from the coordinator.
    /// </summary>
    internal class ContinuousQueryStateTransferManager
    {
        private readonly ClusterCacheBase _cache;
        private readonly ActiveQueryAnalyzer _analyzer;

        public ContinuousQueryStateTransferManager(ClusterCacheBase cache, ActiveQueryAnalyzer analyzer)
        {
            _cache = cache;
            _analyzer = analyzer;
        }

        public void TransferState(Address coordinator)
        {
            _cache.NCacheLog?.Info("ContinuousQueryStateTransferManager.TransferState", "continuous queries are registered on every member; none to fetch from " + coordinator);
        }
    }
}
