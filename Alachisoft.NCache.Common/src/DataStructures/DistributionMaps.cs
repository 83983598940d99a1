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
    public class DistributionInfo : ICompactSerializable
    {
        public DistributionMaps DistributionMaps { get; set; }

        public Hashtable BucketsStats { get; set; }

        public Mirroring.CacheNode[] CacheNodes { get; set; }

        public Hashtable PartitionNodesInfo { get; set; }

        public string CacheName { get; set; }

        public string MapId { get; set; }

        public int MapVersion { get; set; }

        public long TotalBuckets { get; set; }

        /// <summary>A copy whose maps and stats are lists of their own, so later changes to this one leave it as it was.</summary>
        public object Clone()
        {
            DistributionInfo copy = (DistributionInfo)MemberwiseClone();
            if (DistributionMaps != null)
                copy.DistributionMaps = new DistributionMaps(DistributionMaps.Hashmap?.Clone() as ArrayList, DistributionMaps.BucketsOwnershipMap?.Clone() as Hashtable) { LeavingNode = DistributionMaps.LeavingNode };
            copy.BucketsStats = BucketsStats?.Clone() as Hashtable;
            copy.PartitionNodesInfo = PartitionNodesInfo?.Clone() as Hashtable;
            return copy;
        }

        public void Deserialize(CompactReader reader)
        {
            DistributionMaps = reader.ReadObject() as DistributionMaps;
            BucketsStats = reader.ReadObject() as Hashtable;
            string[] cacheNodes = reader.ReadObject() as string[];
            CacheNodes = cacheNodes == null ? null : System.Array.ConvertAll(cacheNodes, id => new Mirroring.CacheNode(id));
            PartitionNodesInfo = reader.ReadObject() as Hashtable;
            CacheName = reader.ReadObject() as string;
            MapId = reader.ReadObject() as string;
            MapVersion = reader.ReadInt32();
            TotalBuckets = reader.ReadInt64();
        }

        /// <summary>A cache node is written as its id.</summary>
        public void Serialize(CompactWriter writer)
        {
            writer.WriteObject(DistributionMaps);
            writer.WriteObject(BucketsStats);
            writer.WriteObject(CacheNodes == null ? null : System.Array.ConvertAll(CacheNodes, node => node.NodeId));
            writer.WriteObject(PartitionNodesInfo);
            writer.WriteObject(CacheName);
            writer.WriteObject(MapId);
            writer.Write(MapVersion);
            writer.Write(TotalBuckets);
        }
    }
}
