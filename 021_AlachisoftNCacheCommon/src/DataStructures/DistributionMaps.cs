using System.Collections;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;

namespace Alachisoft.NCache.Common.DataStructures
{
    /// <summary>A computed distribution: the bucket map by bucket id and each node's list of buckets.</summary>
    public class DistributionMaps : ICompactSerializable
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

        public void Deserialize(CompactReader reader)
        {
            Hashmap = reader.ReadObject() as ArrayList;
            BucketsOwnershipMap = reader.ReadObject() as Hashtable;
            LeavingNode = reader.ReadObject() as Address;
        }

        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(Hashmap);
            writer.WriteObject(BucketsOwnershipMap);
            writer.WriteObject(LeavingNode);
        }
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
