using System.Collections.Generic;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>
    /// The partitions of a partitioned cache as the modules see them: one per member, and a key
    /// lies in the partition of the member its bucket is on in the installed hash map.
    /// </summary>
    internal class HashmapBasedPartitioningStrategy : PartitioningStrategy
    {
        private readonly PartitionedCommonBase _cache;

        public HashmapBasedPartitioningStrategy(PartitionedCommonBase cache)
        {
            _cache = cache;
        }

        public override Partition GetDestinationPartition(string cacheKey)
        {
            Address owner = _cache.DistributionMgr.SelectNode(cacheKey, null);
            return owner == null ? null : ToPartition(owner);
        }

        public override IEnumerable<Partition> GetAllPartitions()
        {
            List<Partition> partitions = new List<Partition>();
            foreach (Address member in _cache.Cluster.Servers)
                partitions.Add(ToPartition(member));
            return partitions;
        }

        public override bool PartitionExists(Partition partition)
        {
            return partition?.Address != null && _cache.Cluster.Servers.Contains(partition.Address);
        }

        public override Partition GetCurrentPartition()
        {
            return ToPartition(_cache.LocalAddress);
        }

        private static Partition ToPartition(Address member)
        {
            return new Partition { Address = member, Name = member.ToString() };
        }
    }
}
