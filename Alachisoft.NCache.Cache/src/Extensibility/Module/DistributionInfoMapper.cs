/*
 * Holds a distribution map in generic lists and dictionaries, the form DistributionMapPersister
 * saves as JSON. GetDistributionInfo rebuilds a DistributionInfo with the Hashtable and ArrayList
 * collections it uses. The persister or deserialization fills the properties first; the conversion
 * back then parses each ownership key string into an Address.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Mirroring;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.DataStructures;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class DistributionInfoMapper
    {
        private List<HashMapBucket> installedHashMap;
        /// <summary>
        /// Keys are node addresses as "host:port" strings, each mapping to the buckets that node
        /// owns.
        /// </summary>
        private Dictionary<string, List<HashMapBucket>> _bucketOwnershipMap;
        /// <summary>
        /// Keyed by bucket id; GetDistributionInfo copies it into a Hashtable.
        /// </summary>
        private Dictionary<int, BucketStatistics> bucketsStats;
        private CacheNode[] nodes;
        private Dictionary<string, List<PartNodeInfo>> partitionNodesInfo;
        private string _mapId;
        private int _mapVersion;
        private string _cacheName;

        public List<HashMapBucket> BucketsMap
        {
            get { return installedHashMap; }
            set { installedHashMap = value; }
        }

        public Dictionary<string, List<HashMapBucket>> BucketOwnershipMap
        {
            get { return _bucketOwnershipMap; }
            set { _bucketOwnershipMap = value; }
        }

        public Dictionary<int, BucketStatistics> BucketsStats
        {
            get { return bucketsStats; }
            set { bucketsStats = value; }
        }

        public CacheNode[] CacheNodes
        {
            get { return nodes; }
            set { nodes = value; }
        }

        public Dictionary<string, List<PartNodeInfo>> PartitionNodesInfo
        {
            get { return partitionNodesInfo; }
            set { partitionNodesInfo = value; }
        }

        public int MapVersion
        {
            get { return _mapVersion; }
            set { _mapVersion = value; }
        }

        public string MapId
        {
            get { return _mapId; }
            set { _mapId = value; }
        }

        public string CacheName
        {
            get { return _cacheName; }
            set { _cacheName = value; }
        }

        public long TotalBuckets { get; set; }

        /// <summary>
        /// A null dictionary yields an empty Hashtable rather than null. Each list is copied into a
        /// new ArrayList under the same key.
        /// </summary>
        private Hashtable GetPartitionNode(Dictionary<string, List<PartNodeInfo>> partNodeInfoDict)
        {
            Hashtable PNodeTable = new Hashtable();

            if (partNodeInfoDict != null)
            {
                foreach (KeyValuePair<string, List<PartNodeInfo>> kvp in partNodeInfoDict)
                {
                    ArrayList pnodes = new ArrayList(kvp.Value);

                    PNodeTable.Add(kvp.Key, pnodes);
                }
            }

            return PNodeTable;

        }

        /// <summary>
        /// Each key must split on ':' into exactly two parts: "nodeA:9800" becomes Address("nodeA",
        /// 9800). Any other part count throws, and a non-numeric port makes int.Parse throw
        /// FormatException. Null input yields an empty table.
        /// </summary>
        private Hashtable GetOwnershipMap(Dictionary<string, List<HashMapBucket>> ownershipMap)
        {
            Hashtable bucketOwnershipMap = new Hashtable();
            if (ownershipMap != null)
            {
                foreach (KeyValuePair<string, List<HashMapBucket>> kvp in ownershipMap)
                {
                    ArrayList owners = new ArrayList(kvp.Value);
                    string[] addressArray = kvp.Key.Split(':');
                    if (addressArray.Length != 2)
                        throw new Exception("Invalid address specified in bucketownershipmap");
                    bucketOwnershipMap.Add(new Address(addressArray[0], int.Parse(addressArray[1])), owners);
                }
            }
            return bucketOwnershipMap;
        }

        /// <summary>
        /// Distribution map to be persisted
        /// </summary>
        /// <returns>bucketMap</returns>
        public DistributionInfo GetDistributionInfo()
        {
            // BucketsMap and BucketsStats must be non-null, because the ArrayList and Hashtable
            // copy constructors throw on null. The top-level collections are copied, while
            // CacheNodes is passed on as the same array.
            return new DistributionInfo()
            {
                DistributionMaps = new DistributionMaps(new ArrayList(BucketsMap), GetOwnershipMap(BucketOwnershipMap)),
                BucketsStats = new Hashtable(BucketsStats),
                CacheNodes = CacheNodes,
                PartitionNodesInfo = GetPartitionNode(PartitionNodesInfo),
                CacheName = CacheName,
                MapId = MapId,
                MapVersion = MapVersion,
                TotalBuckets = this.TotalBuckets
            };
        }
    }
}
