/*
 * Tracks the transfer status of each index bucket and works out which buckets each server should
 * receive. Senders report statuses through AddBucketStatus into a shared id-to-status map.
 * ValidateBucketTxfrStatus persists that map through the temporary persister whenever any bucket
 * is unfinished, and a later GetNonTxfrdBuckets call reloads it, lists the unfinished ids and
 * deletes the file. GetBucketForEachServer builds per-server or per-partition bucket lists from
 * the distribution info, filtered against a given bucket list, and GetReplicaNode maps a main node
 * to its replica's IP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Automation.Misc;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    class BucketStateHandler
    {
        #region Properties
        readonly DirectoryAndPathHandler _directoryAndPathHandler;

        readonly DistributionInfo _distributionInfo;
        #endregion
        #region GetSet
        /// <summary>
        /// Maps each bucket id to its latest reported status. Every access locks on this
        /// dictionary, and GetNonTxfrdBuckets replaces it with the map loaded from file.
        /// </summary>
        IDictionary<int, Status> bucketTrxfrInfo = new Dictionary<int, Status>();
        #endregion
        #region Temporary Persister
        MetaInfoPersistor _tempPersister;
        #endregion
        #region Constructor
        public BucketStateHandler(MetaInfoPersistor tempPersister, DirectoryAndPathHandler DirectoryAndPathHandler, DistributionInfo distributionInfo)
        {
            _tempPersister = tempPersister;
            _directoryAndPathHandler = DirectoryAndPathHandler;
            _distributionInfo = distributionInfo;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Returns true only if every recorded bucket is COMPLETED; an empty map also returns true
        /// and writes nothing. On the first unfinished bucket, the whole map, finished buckets
        /// included, is stored or overwritten in the temp file so that GetNonTxfrdBuckets can
        /// recover it later.
        /// </summary>
        internal bool ValidateBucketTxfrStatus()
        {
            _tempPersister.PersistedFilePath = _directoryAndPathHandler.GetTempMetaDataFilePath;
            lock (bucketTrxfrInfo)
            {
                foreach (KeyValuePair<int, Status> keyValue in bucketTrxfrInfo)
                {
                    if (keyValue.Value != Status.COMPLETED)
                    {
                        // The store happens inside the lock, so no status can be added while the
                        // map is being written.
                        _tempPersister.StoreOrOverWrite(bucketTrxfrInfo);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike the methods around it, this one does not set PersistedFilePath first, so it
        /// checks whichever path the persister currently holds.
        /// </summary>
        internal bool CheckNonTxfrBuckets()
        {
            return _tempPersister.Exists;
        }

        /// <summary>
        /// Returns the ids of buckets whose persisted status is not COMPLETED, or an empty list
        /// when no temp file exists. The loaded map replaces the in-memory one. The file is then
        /// removed, so a second call finds nothing until ValidateBucketTxfrStatus writes again.
        /// </summary>
        internal ArrayList GetNonTxfrdBuckets()
        {
            _tempPersister.PersistedFilePath = _directoryAndPathHandler.GetTempMetaDataFilePath;
            ArrayList nonTxfrdBuckets = new ArrayList();
            if (_tempPersister.Exists)
            {
                bucketTrxfrInfo = _tempPersister.Load<IDictionary<int, Status>>(_directoryAndPathHandler.GetTempMetaDataFilePath);
                lock (bucketTrxfrInfo)
                {
                    foreach (KeyValuePair<int, Status> keyValue in bucketTrxfrInfo)
                    {
                        if (keyValue.Value != Status.COMPLETED)
                        {
                            nonTxfrdBuckets.Add(keyValue.Key);
                        }
                    }
                }
                _tempPersister.RemovePersistedMap();
            }
            return nonTxfrdBuckets;
        }

        /// <summary>
        /// Result keys depend on the topology: Address objects for partitioned and partition id
        /// strings for partitioned-replica. Any other topology string yields an empty table. Each
        /// value is a ServerDistribution.
        /// </summary>
        internal Hashtable GetBucketForEachServer(ArrayList bucketList)
        {
            var nodeBuckets = Hashtable.Synchronized(new Hashtable());

            if (_directoryAndPathHandler.Topology == "partitioned-replica")
            {
                GetServerDistributionForPOR(bucketList, ref nodeBuckets);
            }
            else if (_directoryAndPathHandler.Topology == "partitioned")
            {
                GetServerDistributionForPartitioned(bucketList, ref nodeBuckets);
            }
            return nodeBuckets;
        }

        /// <summary>
        /// Adds one entry per owner in the ownership map, holding that owner's filtered buckets. An
        /// existing entry for the same address is overwritten. Nothing is added when
        /// DistributionMaps is null.
        /// </summary>
        private void GetServerDistributionForPartitioned(ArrayList bucketList, ref Hashtable nodeBuckets)
        {
            if (_distributionInfo.DistributionMaps != null)
            {
                foreach (DictionaryEntry entry in _distributionInfo.DistributionMaps.BucketsOwnershipMap)
                {
                    Address address = entry.Key as Address;

                    ArrayList nodeBucketList = entry.Value as ArrayList;

                    nodeBucketList = FilterBucketBasedUponTransferableStatus(nodeBucketList, bucketList);

                    if (!nodeBuckets.ContainsKey(address))
                    {
                        ServerDistribution serverDistribution = new ServerDistribution
                        {
                            ServerIP = address.IpAddress.ToString(),
                            MainNodeBucket = nodeBucketList
                        };

                        nodeBuckets.Add(address, serverDistribution);
                    }
                    else
                    {
                        ServerDistribution bucketDistribution = nodeBuckets[address] as ServerDistribution;
                        bucketDistribution.MainNodeBucket = nodeBucketList;
                        bucketDistribution.ServerIP = address.IpAddress.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// For each partition, the coordinator's filtered buckets become MainNodeBucket along with
        /// its IP, and a non-coordinator's become ReplicaNodeBucket. With several replicas in one
        /// partition, the last one processed wins. Both branches update the same partition entry,
        /// so the node order within a partition does not matter.
        /// </summary>
        private void GetServerDistributionForPOR(ArrayList bucketList, ref Hashtable nodeBuckets)
        {
            if (_distributionInfo.PartitionNodesInfo != null)
            {
                foreach (DictionaryEntry partitionEntry in _distributionInfo.PartitionNodesInfo)
                {
                    ArrayList nodes = partitionEntry.Value as ArrayList;

                    string partitionId = partitionEntry.Key as string;

                    foreach (PartNodeInfo nodeInfo in nodes)
                    {
                        if (nodeInfo.IsCoordinator)
                        {
                            ArrayList nodeBucketList = _distributionInfo.DistributionMaps.BucketsOwnershipMap[nodeInfo.NodeAddress] as ArrayList;

                            nodeBucketList = FilterBucketBasedUponTransferableStatus(nodeBucketList, bucketList);

                            if (!nodeBuckets.ContainsKey(partitionId))
                            {
                                ServerDistribution serverDistribution = new ServerDistribution
                                {
                                    ServerIP = nodeInfo.NodeAddress.IpAddress.ToString(),
                                    MainNodeBucket = nodeBucketList
                                };

                                nodeBuckets.Add(partitionId, serverDistribution);
                            }
                            else
                            {
                                ServerDistribution bucketDistribution = nodeBuckets[partitionId] as ServerDistribution;
                                bucketDistribution.MainNodeBucket = nodeBucketList;
                                bucketDistribution.ServerIP = nodeInfo.NodeAddress.IpAddress.ToString();
                            }
                        }
                        else
                        {
                            ArrayList nodeBucketList = _distributionInfo.DistributionMaps.BucketsOwnershipMap[nodeInfo.NodeAddress] as ArrayList;

                            nodeBucketList = FilterBucketBasedUponTransferableStatus(nodeBucketList, bucketList);

                            if (!nodeBuckets.ContainsKey(partitionId))
                            {
                                // A replica seen before its coordinator creates the entry without
                                // a ServerIP; the coordinator branch fills it in later.
                                ServerDistribution serverDistribution = new ServerDistribution
                                {
                                    ReplicaNodeBucket = nodeBucketList
                                };

                                nodeBuckets.Add(partitionId, serverDistribution);
                            }
                            else
                            {
                                (nodeBuckets[partitionId] as ServerDistribution).ReplicaNodeBucket = nodeBucketList;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns MapBucket unchanged when FilterBuckets is as large as the whole bucket hashmap,
        /// or when both lists have the same count. Otherwise it returns MapBucket minus every id in
        /// FilterBuckets. Example: with a hashmap of 1000, MapBucket {1,2,3,4} and FilterBuckets
        /// {2,5}, the counts differ, so the result is {1,3,4}.
        /// </summary>
        internal ArrayList FilterBucketBasedUponTransferableStatus(ArrayList MapBucket, ArrayList FilterBuckets)
        {
            if (_distributionInfo.DistributionMaps.Hashmap.Count == FilterBuckets.Count)
            {
                return MapBucket;
            }
            else
            {
                if (MapBucket.Count != FilterBuckets.Count)
                {
                    // The set difference collapses duplicates and does not keep the original
                    // order. Boxed ints compare by value, so ids match across the two lists.
                    var bucket = new HashSet<object>(MapBucket.ToArray());
                    ISet<object> sett = new HashSet<object>(FilterBuckets.ToArray());
                    bucket.ExceptWith(sett);
                    return new ArrayList(bucket.ToList());
                }
                else
                {
                    return MapBucket;
                }
            }
        }

        /// <summary>
        /// Inserts or overwrites, so the last status reported for an id wins.
        /// </summary>
        internal void AddBucketStatus(Bucket bucket)
        {
            lock (bucketTrxfrInfo)
            {
                if (!bucketTrxfrInfo.ContainsKey(bucket.Id))
                {
                    bucketTrxfrInfo.Add(bucket.Id, bucket.Status);
                }
                else
                {
                    bucketTrxfrInfo[bucket.Id] = bucket.Status;
                }
            }
        }

        /// <summary>
        /// Finds the partition whose coordinator matches mainNode by CompareTo and returns the IP
        /// of the first non-coordinator in that partition. Returns an empty string when there is no
        /// partition info, no match or no replica.
        /// </summary>
        internal string GetReplicaNode(Address mainNode)
        {
            string replicaNodeIp = string.Empty;

            if (_distributionInfo.PartitionNodesInfo != null)
            {
                // Declared outside the loop, so once a match is found it stays set for the
                // partitions scanned after it.
                string partitionId = string.Empty;

                foreach (DictionaryEntry partitionEntry in _distributionInfo.PartitionNodesInfo)
                {
                    ArrayList nodes = partitionEntry.Value as ArrayList;

                    string nodePartitionId = partitionEntry.Key as string;

                    foreach (PartNodeInfo nodeInfo in nodes)
                    {
                        if (nodeInfo.IsCoordinator && nodeInfo.NodeAddress != null && nodeInfo.NodeAddress.CompareTo(mainNode) == 0)
                        {
                            partitionId = nodePartitionId;

                        }
                    }

                    if (!string.IsNullOrEmpty(partitionId))
                    {
                        var partNodeInfo = nodes
                            .Cast<PartNodeInfo>()
                            .Where(x => !x.IsCoordinator)
                            .FirstOrDefault();

                        if (partNodeInfo != null)
                        {
                            replicaNodeIp = partNodeInfo.NodeAddress.IpAddress.ToString();
                            // Stops at the first replica found.
                            break;
                        }
                    }
                }
            }
            return replicaNodeIp;
        }
        #endregion
    }
}
