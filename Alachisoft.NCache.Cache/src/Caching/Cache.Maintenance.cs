using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common.Maintenance;

namespace Alachisoft.NCache.Caching
{
    /// <summary>Maintenance of a clustered cache's member, as the management calls ask for it.</summary>
    public partial class Cache
    {
        /// <summary>The member taken out of service for maintenance; null while none is, and for a cache kept by one member.</summary>
        public MaintenanceInfo MaintenanceInfo
        {
            get { return (_context.CacheImpl as ClusterCacheBase)?.Cluster.MaintenanceInfo; }
        }

        /// <summary>Marks this member as in maintenance, so the cluster keeps its share for it; false for a cache kept by one member.</summary>
        public bool MarkForMaintenance()
        {
            ClusterCacheBase cluster = _context.CacheImpl as ClusterCacheBase;
            if (cluster == null) return false;
            cluster.MarkForMaintenance(new MaintenanceInfo { Address = cluster.Cluster.LocalAddress });
            return true;
        }

        /// <summary>Takes the cluster out of maintenance and tells its members; false when no member was in it.</summary>
        public bool ExitMaintenanceMode()
        {
            if (MaintenanceInfo == null) return false;
            _context.CacheImpl.ExitMaintenance(true);
            return true;
        }
    }
}
