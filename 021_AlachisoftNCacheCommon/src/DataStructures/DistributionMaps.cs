using System.Collections;
using Alachisoft.NCache.Common.Net;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>A computed distribution: the bucket map by bucket id and each node's list of buckets.</summary>
    public class DistributionMaps
    {
        public DistributionMaps(ArrayList hashmap, Hashtable bucketsOwnershipMap)
        {
            Hashmap = hashmap;
            BucketsOwnershipMap = bucketsOwnershipMap;
        }

        public ArrayList Hashmap { get; set; }

        public Hashtable BucketsOwnershipMap { get; set; }

        /// <summary>The replica of a coordinator that left, whose data the new owners fetch.</summary>
        public Address LeavingNode { get; set; }
    }

    /// <summary>Everything a node knows about the distribution, as kept or persisted.</summary>
    public class DistributionInfo
    {
        public DistributionMaps DistributionMaps { get; set; }

        public Hashtable BucketsStats { get; set; }

        public Mirroring.CacheNode[] CacheNodes { get; set; }

        public Hashtable PartitionNodesInfo { get; set; }

        public string CacheName { get; set; }

        public string MapId { get; set; }

        public int MapVersion { get; set; }

        public long TotalBuckets { get; set; }
    }
}
