/*
 * Keeps the bucket distribution for a partitioned cache in which each subgroup holds a coordinator
 * node and can also hold a replica node. Two tables describe membership: _partitionNodesInfo maps
 * a subgroup name to its PartNodeInfo list, and _subGroupMap maps each node address back to its
 * subgroup. UpdateReplicaMaps rebuilds both tables from the mirror manager's group information.
 * GetMaps runs under the routing write lock and works in three steps: it updates the mirror
 * manager, computes the new hash map and ownership map for a start, stop or balance event, and
 * then rewrites bucket addresses and status. GetBucketsOwnershipMap gives each replica a copy of
 * its coordinator's bucket list. OnMemberJoined and OnMemberLeft keep the two tables in step
 * between GetMaps calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Caching.Topologies.Clustered.Mirroring;
using Alachisoft.NCache.Common.Mirroring;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    public class PartitionedReplicaDistributionManager : DistributionManager
    {
        /// <summary>
        /// Set only by the internal constructor, so it stays null after the public one; GetMaps
        /// hands it to BalanceNodeMgr in the BalanceSet case.
        /// </summary>
        private ClusterCacheBase _parent;

        /// <summary>
        /// Gives the NodeGroup and MirrorGroup for a node's IP string; UpdateReplicaMaps files
        /// coordinators under NodeGroup and other nodes under MirrorGroup, which is how a
        /// coordinator and its replica end up in one subgroup list.
        /// </summary>
        private MirrorManager _mirrorManager;
        /// <summary>
        /// List of nodeinfo against subgroup as key
        /// </summary>
        private Hashtable _partitionNodesInfo = new Hashtable();

        /// <summary>
        /// Reverse index from node address to subgroup name; GetSubGroup, OnMemberLeft,
        /// UpdateMirrorManager and the Stop branch of GetMaps read it. UpdateReplicaMaps clears and
        /// refills it together with _partitionNodesInfo.
        /// </summary>
        private Hashtable _subGroupMap = new Hashtable();

        #region Constructors

        public PartitionedReplicaDistributionManager(
                int autoBalancingThreshold,
                long cacheSizePerNode,
                DistributionMaps distributionMaps,
                ArrayList existingMembers,
                Hashtable bucketStats,
                MirrorManager mirrorManager,
                Hashtable partitionNodesInfo,
                ILogger logger,
                int totalBuckets = -1,
                bool isValidateBucket = true
            )
            : base(
                autoBalancingThreshold,
                cacheSizePerNode,
                distributionMaps,
                existingMembers,
                bucketStats,
                logger,
                totalBuckets,
                isValidateBucket
                  )
        {
            // The maps are copied only when distributionMaps is given; otherwise the fields keep
            // whatever the base constructor left in them.
            _mirrorManager = mirrorManager;
            if (distributionMaps != null)
            {
                _lastCreatedHashMap = distributionMaps.Hashmap;
                _bucketsOwnershipMap = distributionMaps.BucketsOwnershipMap;
            }
            // A null table is replaced by an empty one so that later enumerations never meet null.
            // GetSubGroups receives the original argument and returns an empty map for null
            // itself.
            _partitionNodesInfo = (partitionNodesInfo != null) ? partitionNodesInfo : new Hashtable();
            _subGroupMap = GetSubGroups(partitionNodesInfo);
        }

        private Hashtable GetSubGroups(Hashtable partitionNodesInfo)
        {
            // Inverts the subgroup table, for example {"g1": [A, B]} becomes {A: "g1", B: "g1"}.
            // Values that are not ArrayLists are skipped. Hashtable.Add throws if one address is
            // listed under two subgroups.
            Hashtable subGroupMap = new Hashtable();
            if (partitionNodesInfo == null)
            {
                return subGroupMap;
            }
            else
            {
                IDictionaryEnumerator partition = partitionNodesInfo.GetEnumerator();
                ArrayList partNodeInfos = null;
                while (partition.MoveNext())
                {
                    partNodeInfos = partition.Value as ArrayList;
                    if (partNodeInfos != null)
                    {
                        IEnumerator nodes = partNodeInfos.GetEnumerator();
                        while (nodes.MoveNext())
                        {
                            subGroupMap.Add((nodes.Current as PartNodeInfo).NodeAddress, partition.Key);
                        }
                    }
                }
            }
            return subGroupMap;
        }

        internal PartitionedReplicaDistributionManager(int autoBalancingThreshold, long cacheSizePerNode, ClusterCacheBase parent, int totalBuckets)
            : base(autoBalancingThreshold, cacheSizePerNode, totalBuckets)
        {
            // This constructor builds its own mirror manager from the parent's log, whereas the
            // public constructor receives one from its caller.
            _parent = parent;
            // The new manager starts with no groups, so GetGroupInfo can only return groups after
            // InstallMirrorMap or UpdateMirrorManager has given it nodes.
            _mirrorManager = new MirrorManager(_parent.Context.NCacheLog);
        }

        /// <summary>
        /// Both setters replace the reference only: setting PartNodesInfo does not rebuild
        /// _subGroupMap, so the caller has to keep the two tables consistent.
        /// </summary>
        public MirrorManager MirrorMgr { get { return _mirrorManager; } set { _mirrorManager = value; } }
        public Hashtable PartNodesInfo { get { return _partitionNodesInfo; } set { _partitionNodesInfo = value; } }
        #endregion

        /// <summary>
        /// Check if node is coordinator of the cluster or not.
        /// </summary>
        /// <param name="nInfo"></param>
        /// <returns></returns>
        private bool IsCoordinatorNodeInPartition(PartNodeInfo nInfo)
        {
            // Takes the first entry of the node's subgroup list as that subgroup's coordinator. On
            // a match it also sets nInfo.IsCoordinator as a side effect; it never clears the flag
            // when there is no match.
            if (((PartNodeInfo)((ArrayList)_partitionNodesInfo[nInfo.SubGroup])[0]).NodeAddress.Equals(nInfo.NodeAddress))
            {
                nInfo.IsCoordinator = true;
                return true;
            }
            return false;
        }

        private bool IsLastNodeInPartition(PartNodeInfo nInfo)
        {
            // True only when the subgroup list holds exactly one node. A subgroup that is missing,
            // or whose list is empty, gives false. GetBucketsOwnershipMap uses this to give a lone
            // replica an empty bucket list.
            ArrayList nodes = (ArrayList)_partitionNodesInfo[nInfo.SubGroup];
            if (nodes != null && nodes.Count == 1)
                return true;
            return false;
        }

        /// <summary>
        /// Update all replica-primary maps for that primary, when replica was the coordinator of cluster.
        /// </summary>
        /// <param name="oldCoordinator"></param>
        /// <param name="newCoordinator"></param>
        /// <returns></returns>
        protected ArrayList UpgradeToCoordinatorOfReplica(Address oldCoordinator, Address newCoordinator)
        {
            HashMapBucket bucket;
            // ArrayList.Clone is shallow, so the buckets edited below are the same objects that
            // _lastCreatedHashMap holds. The permanent address is checked first, and when it
            // matches the temp address is left alone. Example: for a bucket with permanent X and
            // temp Old, the else branch sets temp to New and status to 1.
            ArrayList hashMap = _lastCreatedHashMap == null ? new ArrayList() : _lastCreatedHashMap.Clone() as ArrayList;
            for (int i = 0; i < hashMap.Count; i++)
            {
                bucket = (HashMapBucket)hashMap[i];
                if (bucket.PermanentAddress.Equals(oldCoordinator))
                {
                    bucket.PermanentAddress = newCoordinator;
                }
                else if (oldCoordinator.Equals(bucket.TempAddress))
                {
                    bucket.TempAddress = newCoordinator;
                    bucket.Status = 1;
                }
            }
            return hashMap;
        }

        public override void Wait(object key, string group)
        {
            // A null key returns at once. Otherwise the key is hashed to its bucket, the installed
            // bucket's temporary owner gives the owner's bucket list, and the call waits on the
            // StateTxfrLatch of the equal bucket object in that list rather than on the installed
            // copy.
            if (key != null)
            {
                int bucket = GetBucketId(key as string);
                if (_installedHashMap != null)
                {
                    HashMapBucket b = (HashMapBucket)_installedHashMap[bucket];
                    ArrayList buckets = _bucketsOwnershipMap[b.TempAddress] as ArrayList;
                    int indxBucket = buckets.IndexOf(b);
                    (buckets[indxBucket] as HashMapBucket).StateTxfrLatch.WaitForAny(5);
                }
            }
        }

        public override HashMapBucket GetBucketForWait(int bucket, Address owner)
        {
            HashMapBucket b = null;
            // Looks for the installed bucket in the given owner's list using the bucket's own
            // equality, and returns the owner's instance so that callers can wait on that node's
            // latch. It returns null when the owner has no list or does not hold the bucket.
            HashMapBucket installedBucket = _installedHashMap[bucket] as HashMapBucket;
            ArrayList buckets = _bucketsOwnershipMap[owner] as ArrayList;
            if (buckets != null && buckets.Contains(installedBucket))
            {
                int indxBucket = buckets.IndexOf(installedBucket);
                b = buckets[indxBucket] as HashMapBucket;
            }
            return b;
        }

        private HashMapBucket FindBucketInOldOwnershipMap(Hashtable oldMap, int bucketId)
        {
            HashMapBucket bucket = null;
            // Scans the bucket lists of every owner in turn and returns the first bucket with a
            // matching id, or null if there is none. Hashtable enumeration order is not fixed, so
            // when several owners list one id, the one returned is arbitrary. GetMaps removes
            // non-coordinator entries before it calls this.
            IDictionaryEnumerator enumerator = oldMap.GetEnumerator();
            while (enumerator.MoveNext())
            {
                ArrayList val = enumerator.Value as ArrayList;

                foreach (HashMapBucket temp in val)
                {
                    if (temp.BucketId == bucketId)
                    {
                        return temp;
                    }
                }
            }

            return bucket;
        }

        protected override Address GetReplica(PartNodeInfo node)
        {
            // A coordinator looks for its replica in its MirrorGroup, and any other node looks in
            // its NodeGroup. This mirrors the filing rule of UpdateReplicaMaps, under which a
            // coordinator sits in its NodeGroup list. The first non-coordinator found is returned,
            // or null if there is none.
            GroupInfo grpInfo = _mirrorManager.GetGroupInfo(node.NodeAddress.IpAddress.ToString());
            string subGroup = node.IsCoordinator ? grpInfo.MirrorGroup : grpInfo.NodeGroup;

            ArrayList nodes = _partitionNodesInfo[subGroup] as ArrayList;
            foreach (PartNodeInfo info in nodes)
            {
                if (!info.IsCoordinator)
                {
                    return info.NodeAddress;
                }
            }
            return null;
        }

        public override bool IsPreviousNode()
        {
            // Only the first orphaned bucket enumerated is examined, and its permanent address is
            // taken as the departed coordinator. The mirror manager then decides, by IP string
            // alone, whether the local node stands in that relation to it.
            if (_orphanedBuckets == null) return false;
            IEnumerator index = _orphanedBuckets.Values.GetEnumerator();
            HashMapBucket p = index.MoveNext() ? index.Current as HashMapBucket : null;
            if (p == null) return false;
            Address oldCoordinator = p.PermanentAddress;
            return MirrorMgr.IsPreviousNode(LocalAddress.IpAddress.ToString(), oldCoordinator.IpAddress.ToString());
        }

        public override bool HasUndermaintenceReplica()
        {

            // Same lookup as IsPreviousNode, except that it asks whether the local IP is the
            // replica of the departed coordinator's IP. It returns false when there are no
            // orphaned buckets.
            if (_orphanedBuckets == null) return false;
            IEnumerator index = _orphanedBuckets.Values.GetEnumerator();
            HashMapBucket p = index.MoveNext() ? index.Current as HashMapBucket : null;
            if (p == null) return false;
            Address oldCoordinator = p.PermanentAddress;
            return MirrorMgr.IsReplicaNode(LocalAddress.IpAddress.ToString(), oldCoordinator.IpAddress.ToString());
        }

        public override Address GetUndermaintenceReplica(Address server)
        {
            if (_orphanedBuckets == null) return null;
            IEnumerator index = _orphanedBuckets.Values.GetEnumerator();
            HashMapBucket p = index.MoveNext() ? index.Current as HashMapBucket : null;
            if (p == null) return null;
            Address oldCoordinator = p.PermanentAddress;
            // When the given server is the replica of the departed coordinator, the result is the
            // same IP with the port raised by one (port 7800 gives 7801). Otherwise, or when there
            // are no orphaned buckets, the result is null.
            if (MirrorMgr.IsReplicaNode(server.IpAddress.ToString(), oldCoordinator.IpAddress.ToString()))
            {
                return new Address(server.IpAddress.ToString(), server.Port + 1);
            }
            return null;
        }

        public override bool IsMyBackUpNodeUunderMaintaince(Address otherreplica)
        {
            // Compares IP addresses only, so a node at the leaving node's IP but on another port
            // also counts. A null argument or a null _leavingNode gives false.
            if (otherreplica != null && _leavingNode != null)
                if (otherreplica.IpAddress.Equals(_leavingNode.IpAddress))
                    return true;
            return false;
        }


        #region	----------------- DistributionMgr -----------------

        /// <summary>
        /// This method determines cooresponding hashmap after distribution info has been fetched 
        /// from the current coordinator.
        /// </summary> 
        /// <returns>HashMap on the basis of provided information</returns>
        public override DistributionMaps GetMaps(DistributionInfoData distInfoData)
        {
            // The write lock is held from here to the finally block, so every early return below
            // still releases it. A thrown exception is logged and the method returns null.
            EnterRoutingWrite();

            try
            {
                if (distInfoData.IsUnderMaintenance)
                {
                    // Order matters here. Saved mirror state is cleared and then taken afresh
                    // before UpdateMirrorManager removes the leaving coordinator. A later Start
                    // under maintenance can then go back to that state with RevertOldState instead
                    // of adding the node again.
                    if (distInfoData.ClustActivity == ClusterActivity.Stop)
                    {
                        _mirrorManager.ResetOldState();
                        _mirrorManager.PreserveOldState();
                        UpdateMirrorManager(distInfoData);
                    }
                    else if (distInfoData.ClustActivity == ClusterActivity.Start)
                    {
                        _mirrorManager.RevertOldState();
                    }
                }
                else UpdateMirrorManager(distInfoData);

                // When the node is not under maintenance, the mirror manager has been updated
                // directly just above: a Start adds the coordinator's IP, and a Stop removes it if
                // the node was a coordinator.
                if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionReplica.GetMaps", distInfoData.ToString());

                // The group lookup runs after the mirror manager update, so for a Start it already
                // sees the newly added coordinator.
                GroupInfo grpInfo = _mirrorManager.GetGroupInfo(distInfoData.AffectedNode.NodeAddress.IpAddress.ToString());

                ArrayList newHashMap = null;

                #region @ Check for initialization @

                // if _InstalledHashMap is NULL, that means it is the first 
                // node in the list that is registered.
                ArrayList myNode = new ArrayList();

                // The first registration in the cluster takes this path. Every bucket is created
                // on the affected node with status argument 4; for example, 1000 buckets all point
                // to node A. The node becomes coordinator of its NodeGroup and is filed in both
                // tables before the ownership map is derived.
                if (_installedHashMap == null)
                {
                    // there are no other members in the cluster. Hence, a hashmap 
                    // will be created. Initially all the buckets will be mapped to this 
                    // Member first. The new member in cluster will make it share the load.
                    newHashMap = new ArrayList(TotalBuckets);

                    for (int i = 0; i < TotalBuckets; i++)
                    {
                        HashMapBucket bucket = new HashMapBucket(distInfoData.AffectedNode.NodeAddress, i, 4);
                        newHashMap.Add(bucket);
                    }
                    distInfoData.AffectedNode.SubGroup = grpInfo.NodeGroup;
                    _existingMembers.Add(distInfoData.AffectedNode.NodeAddress);
                    _subGroupMap[distInfoData.AffectedNode.NodeAddress] = distInfoData.AffectedNode.SubGroup;
                    distInfoData.AffectedNode.IsCoordinator = true;
                    myNode.Add(distInfoData.AffectedNode);
                    _partitionNodesInfo.Add(distInfoData.AffectedNode.SubGroup, myNode);

                    // The clone keeps the local newHashMap list apart from the stored one. Both
                    // lists still share the same bucket objects.
                    _lastCreatedHashMap = newHashMap.Clone() as ArrayList;
                    _bucketsOwnershipMap = GetBucketsOwnershipMap(_lastCreatedHashMap);


                    return new DistributionMaps(_lastCreatedHashMap, _bucketsOwnershipMap);
                }

                #endregion

                #region @ Check for past fail-to-create problems @

                // Recovery for an earlier failed build: without a created map, the installed map
                // is copied and used as the starting point.
                if (_lastCreatedHashMap == null) _lastCreatedHashMap = _installedHashMap.Clone() as ArrayList;

                #endregion

                switch (distInfoData.ClustActivity)
                {
                    case ClusterActivity.Start:
                        try
                        {
                            #region @ StartedEvent @
                            ArrayList oldCalcHashMap = null;
                            // Snapshot of ownership before the join, keeping coordinators only.
                            // Replica entries are removed so that FindBucketInOldOwnershipMap
                            // finds each bucket id under the node that served it. The clone is
                            // shallow, so the lists inside are shared with _bucketsOwnershipMap.
                            Hashtable clonedOwnerShip = _bucketsOwnershipMap.Clone() as Hashtable;
                            IDictionaryEnumerator loop = _partitionNodesInfo.GetEnumerator();

                            while (loop.MoveNext())
                            {
                                foreach (PartNodeInfo node in loop.Value as ArrayList)
                                {
                                    if (!node.IsCoordinator)
                                        clonedOwnerShip.Remove(node.NodeAddress);
                                }
                            }

                            // The joining node has to be filed before the maps are built, because
                            // GetBucketsOwnershipMap creates entries only for nodes listed in
                            // _partitionNodesInfo.
                            UpdateReplicaMaps(distInfoData);

                            Hashtable calcOwnerShipMap = null;
                            // A joining coordinator causes a real redistribution, computed by the
                            // base joining or rejoining logic. A joining replica moves no buckets,
                            // so ownership is only derived again from the current map, which hands
                            // the replica copies of its coordinator's buckets.
                            if (distInfoData.AffectedNode.IsCoordinator)
                            {

                                distInfoData.AffectedNode.SubGroup = grpInfo.NodeGroup;
                                if (NCacheLog != null) NCacheLog.Info("DistributionMgr.GetMaps()", distInfoData.ToString());
                                DistributionMaps maps = null;
                                if (distInfoData.IsUnderMaintenance)
                                    maps = GetMapsOnNodeReJoining(distInfoData);
                                else maps = GetMapsOnNodeJoining(distInfoData);
                                calcOwnerShipMap = maps.BucketsOwnershipMap;
                                oldCalcHashMap = maps.Hashmap;
                            }
                            else
                            {
                                calcOwnerShipMap = GetBucketsOwnershipMap(_lastCreatedHashMap);
                                oldCalcHashMap = _lastCreatedHashMap;

                            }
                            Hashtable lastCreatedOwnerShip = calcOwnerShipMap;

                            // Reconciles each new bucket with the node that held the same id
                            // before the join, so that transfers already under way are not lost.
                            IDictionaryEnumerator mapLoop = _partitionNodesInfo.GetEnumerator();
                            while (mapLoop.MoveNext())
                            {
                                foreach (PartNodeInfo node in mapLoop.Value as ArrayList)
                                {
                                    ArrayList newBuckets = lastCreatedOwnerShip[node.NodeAddress] as ArrayList;
                                    foreach (HashMapBucket bucket in newBuckets)
                                    {
                                        HashMapBucket oldBucket = FindBucketInOldOwnershipMap(clonedOwnerShip, bucket.BucketId);

                                        if (oldBucket != null)
                                        {
                                            if (node.IsCoordinator)
                                            {
                                                // A bucket that was still moving before the join
                                                // (permanent differs from temp) keeps its old source
                                                // when the new map would assign some other permanent
                                                // owner. Example: bucket 5 was moving from X to Y
                                                // and now lands on coordinator C, so it becomes
                                                // permanent X, temp C, status 1.
                                                if (!oldBucket.PermanentAddress.Equals(oldBucket.TempAddress) && !oldBucket.PermanentAddress.Equals(bucket.PermanentAddress))
                                                {
                                                    bucket.PermanentAddress = oldBucket.PermanentAddress;
                                                    bucket.TempAddress = node.NodeAddress;
                                                    bucket.Status = 1;
                                                }
                                            }
                                            else if (bucket.TempAddress.Equals(oldBucket.PermanentAddress))
                                            {
                                                // The replica's temp address matches the bucket's
                                                // previous permanent owner, meaning this node held
                                                // it before. It is marked as fully its own: both
                                                // addresses are this node and status is 4.
                                                bucket.PermanentAddress = node.NodeAddress;
                                                bucket.TempAddress = node.NodeAddress;
                                                bucket.Status = 4;
                                            }
                                        }
                                    }
                                }
                            }

                            // The new ownership is stored and converted by
                            // POTeamConvertOwnershitMap before the map pair is returned.
                            _bucketsOwnershipMap = calcOwnerShipMap;
                            _POTeamBucketsOwnershipMap = POTeamConvertOwnershitMap(_bucketsOwnershipMap);
                            return new DistributionMaps(oldCalcHashMap, _bucketsOwnershipMap);
                            #endregion

                        }
                        catch (Exception e)
                        {
                            // The error is logged only. The break leads to the final return null
                            // once the lock has been released.
                            if (NCacheLog != null && NCacheLog.IsErrorEnabled) NCacheLog.Error("DistributionMgr.GetMaps()", e.ToString());
                        }
                        break;

                    case ClusterActivity.Stop:
                        #region @ StoppedEvent @

                        // Only a coordinator's departure moves buckets. A leaving replica goes to
                        // the else branch, which refiles nodes only.
                        if (distInfoData.AffectedNode.IsCoordinator)
                        {
                            // Removed before any GetExistingMembersAddress check below, so the
                            // leaving node's IP no longer counts as a live source for pending
                            // transfers.
                            _existingMembers.Remove(distInfoData.AffectedNode.NodeAddress);

                            string subGroup = GetSubGroup(distInfoData.AffectedNode.NodeAddress);
                            if (NCacheLog != null) NCacheLog.Error("PartitionRepicaDistMgr", " Leaving node belonged to \"" + subGroup + "\".");


                            // The leaving coordinator's partner has to be captured before
                            // UpdateReplicaMaps refiles the tables. It is copied into a new
                            // PartNodeInfo so that refiling does not change this snapshot.
                            PartNodeInfo leavingNodeReplica = null;
                            if (subGroup != null && subGroup != string.Empty)
                            {
                                foreach (PartNodeInfo node in _partitionNodesInfo[subGroup] as ArrayList)
                                {
                                    if (!node.NodeAddress.Equals(distInfoData.AffectedNode.NodeAddress))
                                    {
                                        leavingNodeReplica = new PartNodeInfo(node.NodeAddress, node.SubGroup, node.IsCoordinator);
                                        if (NCacheLog != null) NCacheLog.Error("PartitionRepicaDistMgr", " Leaving node's Replica was: \"" + leavingNodeReplica.ToString() + "\".");
                                        break;
                                    }
                                }
                            }

                            // Removes the leaving node from the subgroup tables, so the
                            // per-partition loops below no longer visit it.
                            UpdateReplicaMaps(distInfoData);

                            // Holds the ownership table as it stood before the leave, taken before
                            // GetMapsOnNodeLeaving runs. It is used to look up what the leaving
                            // coordinator and each node held before.
                            Hashtable currentOwnerShip = _bucketsOwnershipMap != null ? _bucketsOwnershipMap : null;
                            ArrayList coordinatorBuckets = currentOwnerShip[distInfoData.AffectedNode.NodeAddress] as ArrayList;
                            ArrayList replicaBuckets = null;

                            if (leavingNodeReplica != null)
                                replicaBuckets = currentOwnerShip[leavingNodeReplica.NodeAddress] as ArrayList;

                            // Indexes the leaving coordinator's buckets by id. If an id repeats,
                            // the first bucket is kept. The decision loop below asks this index
                            // which new buckets came from the departed node.
                            IDictionary<int, HashMapBucket> leavingCoordinatorBuckets = new Dictionary<int, HashMapBucket>();
                            if (coordinatorBuckets != null && coordinatorBuckets.Count > 0)
                            {
                                foreach (HashMapBucket bucket in coordinatorBuckets)
                                {
                                    if (!leavingCoordinatorBuckets.ContainsKey(bucket.BucketId))
                                        leavingCoordinatorBuckets.Add(bucket.BucketId, bucket);
                                }
                            }

                            // The same index for the departed coordinator's replica. It supplies
                            // the old replica copy of each bucket that the coordinator held.
                            IDictionary<int, HashMapBucket> leavingReplicaBuckets = new Dictionary<int, HashMapBucket>();

                            if (replicaBuckets != null && replicaBuckets.Count > 0)
                            {

                                foreach (HashMapBucket bucket in replicaBuckets)
                                {
                                    if (!leavingReplicaBuckets.ContainsKey(bucket.BucketId))
                                        leavingReplicaBuckets.Add(bucket.BucketId, bucket);
                                }
                            }

                            // The base class recomputes the maps without the departed node. The
                            // address and status rules below are then applied to its ownership
                            // lists.
                            DistributionMaps distMap = GetMapsOnNodeLeaving(distInfoData);


                            if (leavingNodeReplica != null && leavingCoordinatorBuckets != null)
                            {
                                Hashtable calcOwnerShipMap = new Hashtable();

                                if (distMap != null)
                                {
                                    calcOwnerShipMap = distMap.BucketsOwnershipMap;
                                }


                                // Works through each partition in two passes. The first finds the
                                // partition's replica and indexes that replica's new buckets by
                                // id. The second rewrites each node's buckets.
                                IDictionaryEnumerator mapLoop = _partitionNodesInfo.GetEnumerator();
                                while (mapLoop.MoveNext())
                                {
                                    ArrayList nodes = mapLoop.Value as ArrayList;

                                    IDictionary<int, HashMapBucket> oldCoordinatorBucketsList = null;
                                    PartNodeInfo replicaNode = null;

                                    foreach (PartNodeInfo node in nodes)
                                    {
                                        if (!node.IsCoordinator)
                                        {
                                            replicaNode = node;
                                            // Only the first non-coordinator is used. If it has no
                                            // entry in the new ownership map, the index stays null
                                            // and the loop stops at once.
                                            ArrayList oldCoordinatorBuckets = calcOwnerShipMap[node.NodeAddress] as ArrayList;

                                            if (oldCoordinatorBuckets == null)
                                            {
                                                break;
                                            }
                                            oldCoordinatorBucketsList = new Dictionary<int, HashMapBucket>();

                                            foreach (HashMapBucket bucket in oldCoordinatorBuckets)
                                            {
                                                oldCoordinatorBucketsList.Add(bucket.BucketId, bucket);
                                            }
                                            break;
                                        }

                                    }


                                    #region @ Diecide Addresses @

                                    foreach (PartNodeInfo node in nodes)
                                    {
                                        // Collects the buckets this node had with status 1 before
                                        // the leave, meaning buckets whose data it was still
                                        // receiving; they are indexed by id.
                                        IDictionary<int, HashMapBucket> oldReplicaBuckets = new Dictionary<int, HashMapBucket>();

                                        foreach (HashMapBucket bucket in currentOwnerShip[node.NodeAddress] as ArrayList)
                                        {
                                            if (bucket.Status == 1)
                                            {
                                                if (!oldReplicaBuckets.ContainsKey(bucket.BucketId))
                                                {
                                                    oldReplicaBuckets.Add(bucket.BucketId, bucket);
                                                }
                                            }
                                        }
                                        ArrayList newCoordinatorBuckets = calcOwnerShipMap[node.NodeAddress] as ArrayList;

                                        /// in case of replica. generate new addresses on the basis of the old buckets we
                                        /// held.
                                        foreach (HashMapBucket bucket in newCoordinatorBuckets)
                                        {
                                            // Handles a bucket that had been assigned to the
                                            // departed coordinator before the leave.
                                            if (leavingCoordinatorBuckets.ContainsKey(bucket.BucketId))
                                            {
                                                HashMapBucket tempNewBucket = leavingCoordinatorBuckets[bucket.BucketId];

                                                if (tempNewBucket != null)
                                                {
                                                    // The old replica copy of the same bucket, taken
                                                    // from the departed coordinator's replica.
                                                    HashMapBucket oldBucket = leavingReplicaBuckets[tempNewBucket.BucketId];

                                                    /// if bucket was being installed
                                                    if (node.IsCoordinator)
                                                    {
                                                        /// if old bucket's permanent address was of 'me',
                                                        /// use old bucket's permanent as new bucket's permanent address
                                                        /// new assignment made because this set shouuld've been completed earlier on
                                                        /// 'my replica on node join'.
                                                        if (oldBucket.PermanentAddress.Equals(leavingNodeReplica.NodeAddress) && tempNewBucket.PermanentAddress.Equals(distInfoData.AffectedNode.NodeAddress))
                                                        {
                                                            // Example: departed coordinator C held bucket 9
                                                            // permanently, and its replica R's copy names R as
                                                            // permanent. The new holder N then becomes temp, R
                                                            // becomes permanent and status is 1, so N pulls
                                                            // bucket 9 from R.
                                                            bucket.PermanentAddress = leavingNodeReplica.NodeAddress;
                                                            bucket.TempAddress = node.NodeAddress;
                                                            bucket.Status = 1;
                                                        }
                                                        /// if new buckets departing replica primary address equals old buckets 
                                                        /// permanent address, set permanent address as replica address.
                                                        else if (tempNewBucket.PermanentAddress.Equals(distInfoData.AffectedNode.NodeAddress))
                                                        {
                                                            // The departed node owned the bucket outright and no
                                                            // live source is recorded for it, so the new holder
                                                            // takes it over directly with status 4.
                                                            bucket.PermanentAddress = node.NodeAddress;
                                                            bucket.TempAddress = node.NodeAddress;
                                                            bucket.Status = 4;
                                                        }
                                                        else if (tempNewBucket.TempAddress.Equals(distInfoData.AffectedNode.NodeAddress))
                                                        {
                                                            // The departed node was only the receiver. If the
                                                            // bucket was still pending and its source IP is
                                                            // still a cluster member, the transfer is redirected
                                                            // to this node. The status is 4 if the source turns
                                                            // out to be this node, and 1 otherwise.
                                                            if (tempNewBucket.Status == 1 && GetExistingMembersAddress().Contains(tempNewBucket.PermanentAddress.IpAddress.ToString()))
                                                            {
                                                                bucket.PermanentAddress = tempNewBucket.PermanentAddress;
                                                                bucket.TempAddress = node.NodeAddress;

                                                                if (bucket.TempAddress.Equals(bucket.PermanentAddress))
                                                                    bucket.Status = 4;
                                                                else
                                                                    bucket.Status = 1;
                                                            }
                                                            else
                                                            {
                                                                // The source is gone as well, or the bucket was not
                                                                // pending, so the new holder owns it with status 4.
                                                                bucket.PermanentAddress = node.NodeAddress;
                                                                bucket.TempAddress = node.NodeAddress;
                                                                bucket.Status = 4;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Remaining case: the replica of the departed
                                                            // coordinator is the source and this node receives
                                                            // the bucket, with status 1.
                                                            bucket.PermanentAddress = leavingNodeReplica.NodeAddress;
                                                            bucket.TempAddress = node.NodeAddress;
                                                            bucket.Status = 1;
                                                        }
                                                    }
                                                    /// if coordinator did not leave while being installed.
                                                    else
                                                    {
                                                        /// if buckets that coordinator held when node joined are 
                                                        /// updated, fix the element
                                                        if (tempNewBucket.PermanentAddress.Equals(node.NodeAddress) && tempNewBucket.TempAddress.Equals(distInfoData.AffectedNode.NodeAddress))
                                                        {
                                                            // The departed coordinator was copying this bucket
                                                            // from this replica node, so the replica already has
                                                            // the data and takes it over with status 4.
                                                            bucket.PermanentAddress = node.NodeAddress;
                                                            bucket.TempAddress = node.NodeAddress;
                                                            bucket.Status = 4;
                                                        }
                                                        /// else assign leavingReplicaNode address to tempaddres
                                                        /// if leaving replica node had become the primary for this bucket
                                                        else if (node.NodeAddress.Equals(leavingNodeReplica.NodeAddress) && oldBucket.PermanentAddress.Equals(node.NodeAddress))
                                                        {
                                                            // This node is the departed coordinator's own
                                                            // replica and its old copy names it as permanent, so
                                                            // it becomes the owner with status 4.
                                                            bucket.PermanentAddress = node.NodeAddress;
                                                            bucket.TempAddress = node.NodeAddress;
                                                            bucket.Status = 4;
                                                        }
                                                        else
                                                        {
                                                            // Otherwise the addresses computed by the base class
                                                            // stay, and the bucket is only marked with status 1.
                                                            bucket.Status = 1;
                                                        }
                                                    }
                                                }
                                            }
                                            // A second rule for coordinators covers buckets that
                                            // were not the departed node's but were still arriving
                                            // at this node before the leave.
                                            if (node.IsCoordinator)
                                            {
                                                if (oldReplicaBuckets.ContainsKey(bucket.BucketId) && !leavingCoordinatorBuckets.ContainsKey(bucket.BucketId))
                                                {
                                                    HashMapBucket rmBucket = oldReplicaBuckets[bucket.BucketId];
                                                    // The pending transfer goes on only while the
                                                    // source's IP is still among the existing members.
                                                    // The check compares IP strings, so ports are
                                                    // ignored.
                                                    if (GetExistingMembersAddress().Contains(rmBucket.PermanentAddress.IpAddress.ToString()))
                                                    {
                                                        bucket.PermanentAddress = rmBucket.PermanentAddress;
                                                        bucket.TempAddress = node.NodeAddress;
                                                        bucket.Status = 1;

                                                        // When the source is this partition's own replica,
                                                        // the replica's copy is also set to permanent on the
                                                        // replica with status 4, because the replica is the
                                                        // one holding the data.
                                                        if (replicaNode != null && rmBucket.PermanentAddress.Equals(replicaNode.NodeAddress))
                                                        {
                                                            HashMapBucket oldReplicaBucket = oldCoordinatorBucketsList[bucket.BucketId];
                                                            oldReplicaBucket.PermanentAddress = replicaNode.NodeAddress;
                                                            oldReplicaBucket.Status = 4;
                                                        }
                                                    }
                                                    // The source left with the leaving node: the bucket comes here empty, as above for the leaving node's own.
                                                    else
                                                    {
                                                        bucket.PermanentAddress = node.NodeAddress;
                                                        bucket.TempAddress = node.NodeAddress;
                                                        bucket.Status = 4;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                #endregion

                            }

                            // The new ownership is stored, and the result names the departed
                            // coordinator's replica as the leaving node, or null if it had none.
                            if (distMap != null)
                            {
                                _bucketsOwnershipMap = distMap.BucketsOwnershipMap;
                                _POTeamBucketsOwnershipMap = POTeamConvertOwnershitMap(_bucketsOwnershipMap);
                                distMap.LeavingNode = leavingNodeReplica != null ? leavingNodeReplica.NodeAddress : null;
                                return distMap;
                            }

                            // GetMapsOnNodeLeaving produced nothing, so empty maps are returned
                            // and the stored ones are left unchanged.
                            return new DistributionMaps(null, null);
                        }
                        else
                        {
                            /// this is for the case when the one leaving node only incorporates VAF Role(for no buckets remain with it),
                            /// but just the NodeInfo gets updated.
                            UpdateReplicaMaps(distInfoData);
                            // Ownership is derived again only while the departed address still has
                            // an entry in _subGroupMap after refiling. Otherwise the current maps
                            // are returned unchanged.
                            if (distInfoData.AffectedNode == null || _subGroupMap[distInfoData.AffectedNode.NodeAddress] != null)
                            {
                                _bucketsOwnershipMap = GetBucketsOwnershipMap(_lastCreatedHashMap);
                                _POTeamBucketsOwnershipMap = POTeamConvertOwnershitMap(_bucketsOwnershipMap);
                            }
                            return new DistributionMaps(_lastCreatedHashMap, _bucketsOwnershipMap);
                        }
                    #endregion

                    case ClusterActivity.BalanceSet:
                        #region @ BalanceSet @

                        // Balancing is handed to BalanceNodeMgr, which receives the parent cache,
                        // the last map, the bucket stats and the members.
                        BalanceNodeMgr manager = new BalanceNodeMgr(_parent);
                        DistributionMaps result = manager.BalanceNodes(distInfoData, _lastCreatedHashMap, _bucketsStats, _existingMembers, TotalBuckets);

                        // Only a returned hash map changes state. It is cloned, and ownership with
                        // replica copies is derived again from it. A result without a map is
                        // passed back as it is.
                        if (result.Hashmap != null)
                        {
                            _lastCreatedHashMap = result.Hashmap.Clone() as ArrayList;
                            _bucketsOwnershipMap = GetBucketsOwnershipMap(_lastCreatedHashMap);
                            _POTeamBucketsOwnershipMap = POTeamConvertOwnershitMap(_bucketsOwnershipMap);
                            result.BucketsOwnershipMap = _bucketsOwnershipMap;
                        }

                        return result;

                    #endregion
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and leads to the null return below, after the finally
                // block has released the routing lock.
                if (NCacheLog != null && NCacheLog.IsErrorEnabled) NCacheLog.Error("PartitionedReplicaDistributionManager.GetMaps", e.ToString());
            }
            finally
            {
                ExitRoutingWrite();
            }

            return null;
        }


        #endregion---------------- /DistributionMgr -----------------

        /// <summary>
        /// Returns subgroup of a node
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public string GetSubGroup(Address node)
        {
            // Gives null when the address is not filed and an empty string only for a null node or
            // map, so callers have to check both, as the Stop branch does.
            if (node != null && _subGroupMap != null)
                return _subGroupMap[node] as string;

            return string.Empty;
        }

        /// <summary>
        /// Copies NodeAddress map over to bucket maps.
        /// </summary>
        /// <returns>Node(HashMapBucket[]) map</returns>
        public override Hashtable GetBucketsOwnershipMap(ArrayList hashMap)
        {
            // Starts from the base class's table of addresses and bucket lists, then adds a list
            // for each replica. The list is built from its coordinator's buckets and the replica's
            // list in the previous ownership map.
            Hashtable map = new Hashtable();

            try
            {
                // Reader lock on Sync for the whole derivation. It is released in finally even
                // when an exception leaves the map partly built.
                Sync.AcquireReaderLock(Timeout.Infinite);
                Hashtable buckets = base.GetBucketsOwnershipMap(hashMap);
                // Hashtable.Clone is shallow, so the bucket objects reached through oldMap are the
                // same ones held by the current _bucketsOwnershipMap, and edits to them below
                // change both.
                Hashtable oldMap = _bucketsOwnershipMap != null ? _bucketsOwnershipMap.Clone() as Hashtable : null;

                ArrayList nodes = null;
                Address coordinator = null;
                ArrayList coordinatorBuckets = null;
                ArrayList oldOwnershipBuckets = null;

                if (_partitionNodesInfo != null)
                {
                    IDictionaryEnumerator partitions = _partitionNodesInfo.GetEnumerator();
                    while (partitions.MoveNext())
                    {
                        string subGroup = partitions.Key as string;
                        nodes = partitions.Value as ArrayList;

                        if (nodes != null)
                        {
                            foreach (PartNodeInfo info in nodes)
                            {
                                // A coordinator entry sets the coordinator, its new buckets and
                                // its old buckets used by the replica entries that follow.
                                if (info.IsCoordinator)
                                {
                                    coordinator = info.NodeAddress;
                                    coordinatorBuckets = buckets[coordinator] as ArrayList;
                                    oldOwnershipBuckets = (oldMap != null ? oldMap[coordinator] as ArrayList : null);
                                }
                                else if (nodes.Count > 1)
                                {
                                    // When the subgroup lists its replica first, the coordinator
                                    // at index 1 is picked up before the replica's list is built,
                                    // so the replica is paired with its own partition's
                                    // coordinator.
                                    PartNodeInfo tempInfo = nodes[1] as PartNodeInfo;
                                    if (tempInfo.IsCoordinator)
                                    {
                                        coordinator = tempInfo.NodeAddress;
                                        coordinatorBuckets = buckets[coordinator] as ArrayList;
                                        oldOwnershipBuckets = (oldMap != null ? oldMap[coordinator] as ArrayList : null);
                                    }
                                }

                                // A replica alone in its subgroup has no coordinator to copy from,
                                // so it gets an empty list and the subgroup is done.
                                if (IsLastNodeInPartition(info) && !info.IsCoordinator)
                                {
                                    map.Add(info.NodeAddress, new ArrayList());
                                    break;
                                }

                                if (info.IsCoordinator)
                                {
                                    map.Add(info.NodeAddress, coordinatorBuckets);
                                    if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedReplicaDistMgr.GetBucketsOwnerShipMap", subGroup + ": " + info.NodeAddress + " has got " + coordinatorBuckets.Count + " buckets");
                                }
                                else
                                {

                                    // Example: coordinator C now has {1, 2, 3} and replica R had
                                    // {2, 3, 9}. R keeps 2 and 3 and drops 9. Bucket 1 is added as
                                    // permanent C, temp R, status 1. If C did not hold 2 or 3
                                    // before, R's copies of them are reset the same way.
                                    ArrayList oldReplicaBuckets = oldMap != null ? oldMap[info.NodeAddress] as ArrayList : null;
                                    ArrayList replicaMap = new ArrayList();

                                    if (oldReplicaBuckets != null && oldReplicaBuckets.Count != 0)
                                    {
                                        foreach (HashMapBucket bucket in oldReplicaBuckets)
                                        {
                                            // Membership is tested with the bucket's own equality,
                                            // and only buckets that the coordinator still owns
                                            // stay on the replica.
                                            if (coordinatorBuckets.Contains(bucket))
                                            {
                                                // A kept bucket whose addresses differ is pointed
                                                // back at the coordinator as its permanent address.
                                                // Because of the shallow clone this edits the shared
                                                // bucket object before it is cloned into the
                                                // replica's list.
                                                if (bucket.TempAddress != null && !bucket.PermanentAddress.Equals(bucket.TempAddress))
                                                {
                                                    //hashmap bucket is in transfer set
                                                    bucket.PermanentAddress = coordinator;
                                                }

                                                if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedReplicaDistMgr.GetBucketsOwnerShipMap", bucket + " after coordinator left");
                                                replicaMap.Add(bucket.Clone());
                                            }
                                        }

                                        if (coordinatorBuckets != null)
                                        {
                                            foreach (HashMapBucket bucket in coordinatorBuckets)
                                            {
                                                // Buckets new to the coordinator are copied to the
                                                // replica as permanent coordinator, temp replica,
                                                // status 1.
                                                if (!oldReplicaBuckets.Contains(bucket))
                                                {
                                                    HashMapBucket newBucket = bucket.Clone() as HashMapBucket;
                                                    newBucket.PermanentAddress = coordinator;
                                                    newBucket.TempAddress = info.NodeAddress;
                                                    newBucket.Status = 1;
                                                    replicaMap.Add(newBucket);
                                                    if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedReplicaDistMgr.GetBucketsOwnerShipMap", newBucket.BucketId + " new bucket assigned to replica " + info.NodeAddress);
                                                }
                                                else if (oldOwnershipBuckets != null && !oldOwnershipBuckets.Contains(bucket))
                                                {
                                                    // The bucket was on the replica already but is new
                                                    // to the coordinator, so the replica's copy is reset
                                                    // to status 1 from the coordinator. If no copy is
                                                    // found, nothing changes and a note is logged.
                                                    int index = replicaMap.IndexOf(bucket);
                                                    if (index > -1)
                                                    {
                                                        HashMapBucket newBucket = replicaMap[index] as HashMapBucket;
                                                        if (newBucket != null)
                                                        {
                                                            newBucket.Status = 1;
                                                            newBucket.PermanentAddress = coordinator;
                                                            newBucket.TempAddress = info.NodeAddress;
                                                            if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedReplicaDistMgr.GetBucketsOwnerShipMap", newBucket.BucketId + " new bucket UPDATED to replica " + info.NodeAddress);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.CriticalInfo("", bucket.BucketId + " is already with " + info.NodeAddress + " . no need to txfr.");
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    else if (coordinatorBuckets != null)
                                    {
                                        // A replica with no earlier list receives a full copy of
                                        // the coordinator's buckets, each with permanent
                                        // coordinator, temp replica and status 1.
                                        foreach (HashMapBucket cn in coordinatorBuckets)
                                        {
                                            HashMapBucket newBucket = cn.Clone() as HashMapBucket;
                                            newBucket.PermanentAddress = coordinator;
                                            newBucket.TempAddress = info.NodeAddress;
                                            newBucket.Status = 1;
                                            replicaMap.Add(newBucket);
                                            if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedReplicaDistMgr.GetBucketsOwnerShipMap", newBucket + " fresh replica");
                                        }
                                    }

                                    if (NCacheLog != null && NCacheLog.IsInfoEnabled) NCacheLog.Info("PartitionedReplicaDistMgr.GetBucketsOwnerShipMap", subGroup + ": " + info.NodeAddress + " has got " + replicaMap.Count + " buckets");
                                    map.Add(info.NodeAddress, replicaMap);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged, and the entries added so far are still returned.
                if (NCacheLog != null) NCacheLog.Error("PartitionedReplicaDistMgr.GetBucketsOwnerShipMap", e.ToString());
            }
            finally
            {
                Sync.ReleaseReaderLock();
            }
            return map;
        }

        internal override void OnMemberJoined(Address mbr, NodeIdentity identity)
        {
            // A node not started as a mirror is treated as a coordinator, and only such nodes are
            // passed to the base class's membership handling.
            PartNodeInfo nInfo = new PartNodeInfo(mbr, identity.SubGroupName, !identity.IsStartedAsMirror);

            if (!identity.IsStartedAsMirror)
                base.OnMemberJoined(mbr, identity);

            // The node is filed under the subgroup named by its identity. A node already in the
            // list, by PartNodeInfo equality, is not added twice.
            if (!_partitionNodesInfo.ContainsKey(nInfo.SubGroup))
            {
                ArrayList info = new ArrayList();
                info.Add(nInfo);
                _subGroupMap[nInfo.NodeAddress] = nInfo.SubGroup;
                _partitionNodesInfo.Add(nInfo.SubGroup, info);
            }
            else
            {
                ArrayList info = (ArrayList)_partitionNodesInfo[nInfo.SubGroup];
                if (!info.Contains(nInfo))
                {
                    info.Add(nInfo);
                    _subGroupMap[nInfo.NodeAddress] = nInfo.SubGroup;
                }
            }
            // The partitions filed without the holder while it was gone are filed again by the ring with it, as a leave files them.
            try { if (!identity.IsStartedAsMirror && _installedHashMap != null) UpdateReplicaMaps(new DistributionInfoData(ClusterActivity.Start, nInfo)); }
            catch (Exception e) { if (NCacheLog != null && NCacheLog.IsErrorEnabled) NCacheLog.Error("DistributionMgr.OnMemberJoined()", e.ToString()); }
        }

        internal override void OnMemberLeft(Address mbr, NodeIdentity identity)
        {
            // The member is removed from the existing members even when it was never filed. That
            // list stays accurate although the early return below skips the tables.
            PartNodeInfo nInfo = new PartNodeInfo(mbr, identity.SubGroupName, !identity.IsStartedAsMirror);

            _existingMembers.Remove(nInfo.NodeAddress);

            if (_subGroupMap[nInfo.NodeAddress] == null)
                return;

            // The subgroup recorded locally replaces the one from the identity, and the identity
            // object is updated to match.
            identity.SubGroupName = (string)_subGroupMap[nInfo.NodeAddress];
            nInfo.SubGroup = identity.SubGroupName;

            _subGroupMap.Remove(nInfo.NodeAddress);
            ArrayList info = _partitionNodesInfo[nInfo.SubGroup] as ArrayList;
            if (info != null && info.Contains(nInfo))
            {
                info.Remove(nInfo);
                // An empty subgroup is removed, so later loops never meet a partition that has no
                // nodes.
                if (info.Count == 0)
                {
                    _partitionNodesInfo.Remove(nInfo.SubGroup);
                }
            }
            // The partitions are filed by the ring without the member, as the coordinator's maps filed them: a replica now keeps another partition.
            // Called on the thread of the connection that closed: an error is logged, not thrown there (it would end the process).
            try { UpdateReplicaMaps(new DistributionInfoData(ClusterActivity.Stop, nInfo)); }
            catch (Exception e) { if (NCacheLog != null && NCacheLog.IsErrorEnabled) NCacheLog.Error("DistributionMgr.OnMemberLeft()", e.ToString()); }
        }

        public void UpdateReplicaMaps(DistributionInfoData distInfoData)
        {
            // Collects every filed node once, clears both tables and files each node again from
            // the mirror manager. Example: coordinator A with NodeGroup "p1" and a replica B with
            // MirrorGroup "p1" both land in the list for "p1".
            ArrayList tempList = new ArrayList(2);
            IDictionaryEnumerator ide = _partitionNodesInfo.GetEnumerator();
            ArrayList nodes = null;
            while (ide.MoveNext())
            {
                nodes = ide.Value as ArrayList;
                if (nodes != null)
                {
                    IEnumerator idev = nodes.GetEnumerator();
                    while (idev.MoveNext())
                    {
                        var tmpNode = idev.Current as PartNodeInfo;
                        if (!tempList.Contains(tmpNode))
                        {
                            tempList.Add(tmpNode);
                        }
                    }
                }
            }
            // The lists were gathered into tempList before these Clear calls, so clearing the
            // tables loses no nodes. A node for which the mirror manager has no group is left out
            // and drops from both tables.
            _partitionNodesInfo.Clear();
            _subGroupMap.Clear();

            for (int i = 0; i < tempList.Count; i++)
            {
                PartNodeInfo tmpNode = tempList[i] as PartNodeInfo;
                GroupInfo grpInfo = _mirrorManager.GetGroupInfo(tmpNode.NodeAddress.IpAddress.ToString());
                if (grpInfo != null)
                {
                    string subGroup = tmpNode.IsCoordinator ? grpInfo.NodeGroup : grpInfo.MirrorGroup;
                    ArrayList tempNodes = _partitionNodesInfo[subGroup] as ArrayList;
                    if (tempNodes == null)
                    {
                        tempNodes = new ArrayList(2);
                        _partitionNodesInfo.Add(subGroup, tempNodes);
                    }

                    tmpNode.SubGroup = subGroup;
                    tempNodes.Add(tmpNode);
                    _subGroupMap.Add(tmpNode.NodeAddress, subGroup);
                }
            }

            // The affected node is then filed by the same rule. Start adds it if it is absent, and
            // Stop removes it from its list and from the reverse map. Other activities only make
            // sure its subgroup list exists.
            GroupInfo newGrpInfo = _mirrorManager.GetGroupInfo(distInfoData.AffectedNode.NodeAddress.IpAddress.ToString());
            if (newGrpInfo != null)
            {
                distInfoData.AffectedNode.SubGroup = distInfoData.AffectedNode.IsCoordinator ? newGrpInfo.NodeGroup : newGrpInfo.MirrorGroup;
                nodes = _partitionNodesInfo[distInfoData.AffectedNode.SubGroup] as ArrayList;
                if (nodes == null)
                {
                    nodes = new ArrayList(2);
                    _partitionNodesInfo[distInfoData.AffectedNode.SubGroup] = nodes;
                }

                if (distInfoData.ClustActivity == ClusterActivity.Start)
                {
                    if (!nodes.Contains(distInfoData.AffectedNode))
                    {
                        nodes.Add(distInfoData.AffectedNode);
                    }
                    _subGroupMap[distInfoData.AffectedNode.NodeAddress] = distInfoData.AffectedNode.SubGroup;
                }
                else if (distInfoData.ClustActivity == ClusterActivity.Stop)
                {
                    // After removal the subgroup list can be empty and stays in the table, unlike
                    // in OnMemberLeft.
                    nodes.Remove(distInfoData.AffectedNode);
                    _subGroupMap.Remove(distInfoData.AffectedNode.NodeAddress);
                }
            }
        }

        private void PrintReplicaMaps()
        {
            // Diagnostic dump of both tables, written through the logger's Error call.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine();
            builder.AppendLine("~~~The SubGroup Map~~~");
            IDictionaryEnumerator enumerator = _subGroupMap.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Address key = enumerator.Key as Address;
                string value = enumerator.Value as string;
                builder.Append(key.ToString());
                builder.Append("--> ");
                builder.AppendLine(value);
            }

            IDictionaryEnumerator ie = _partitionNodesInfo.GetEnumerator();
            builder.AppendLine("~~~The Partition NodeInfo's Map~~~");
            while (ie.MoveNext())
            {
                string subGroup = ie.Key as string;
                foreach (PartNodeInfo n in ie.Value as ArrayList)
                {
                    builder.Append(subGroup);
                    builder.Append("--> ");
                    builder.AppendLine(n.ToString());

                }
            }
            if (NCacheLog != null) NCacheLog.Error("PartitionReplicaDstrbMgr", builder.ToString());
        }


        public void UpdateMirrorManager(DistributionInfoData distInfoData)
        {
            // Other activities return without changes. A Start adds the IP string only for
            // coordinators.
            PartNodeInfo nodeInfo = distInfoData.AffectedNode;
            switch (distInfoData.ClustActivity)
            {
                default:
                    return;

                case ClusterActivity.Start:
                    if (nodeInfo.IsCoordinator == true)
                        _mirrorManager.AddNode(nodeInfo.NodeAddress.IpAddress.ToString());
                    break;

                case ClusterActivity.Stop:

                    // The incoming node info for a Stop may not carry its subgroup or coordinator
                    // flag, so both are taken from the local tables. An unfiled node counts as a
                    // non-coordinator and is not removed from the mirror manager. GetMaps runs
                    // this before UpdateReplicaMaps removes the node.
                    string subGroup = _subGroupMap[distInfoData.AffectedNode.NodeAddress] as string;
                    distInfoData.AffectedNode.SubGroup = subGroup;
                    if (subGroup != null)
                    {
                        foreach (PartNodeInfo info in (_partitionNodesInfo[subGroup] as ArrayList))
                        {
                            if (info.NodeAddress.Equals(distInfoData.AffectedNode.NodeAddress))
                            {
                                distInfoData.AffectedNode.IsCoordinator = info.IsCoordinator;
                                break;
                            }
                        }
                    }
                    else
                    {
                        distInfoData.AffectedNode.IsCoordinator = false;
                    }

                    if (distInfoData.AffectedNode.IsCoordinator == true)
                        _mirrorManager.RemoveNode(nodeInfo.NodeAddress.IpAddress.ToString());
                    break;
            }
        }

        public void InstallMirrorMap(CacheNode[] mirrorMap)
        {
            if (mirrorMap != null)
            {
                // The update is made under a lock on the manager object. The rest only builds and
                // logs each node's id and its two groups.
                lock (_mirrorManager)
                {
                    _mirrorManager.Update(mirrorMap);
                }
            }

            if (mirrorMap == null)
                return;

            string nodeInfo = string.Empty;
            string nodeGroup = string.Empty;
            string mirrorGroup = string.Empty;

            for (int i = 0; i < mirrorMap.Length; i++)
            {
                nodeInfo += " {" + mirrorMap[i].NodeId + "} ";
                GroupInfo info = _mirrorManager.GetGroupInfo(mirrorMap[i].NodeId);
                nodeGroup += " {    " + info.NodeGroup + "}     ";
                mirrorGroup += " {   " + info.MirrorGroup + "}    ";
            }
            if (NCacheLog != null) NCacheLog.Error("PartitionedReplicaDistMgr.InstallMirror", nodeInfo);
            if (NCacheLog != null) NCacheLog.Error("PartitionedReplicaDistMgr.InstallMirror", nodeGroup);
            if (NCacheLog != null) NCacheLog.Error("PartitionedReplicaDistMgr.InstallMirror", mirrorGroup);
        }

        public override bool VerifyTemporaryOwnership(int bucketId, Address temOwner)
        {
            try
            {
                // Probes the temporary owner's bucket list with a HashMapBucket that carries only
                // the id. Whether it matches depends on HashMapBucket's equality.
                if (temOwner != null)
                {
                    Sync.AcquireReaderLock(Timeout.Infinite);
                    try
                    {
                        // A NullReferenceException is swallowed without logging, and other
                        // exceptions are logged. Both end in false, as does a null owner.
                        if (GetBucketsList(temOwner).IndexOf(new HashMapBucket(null, bucketId)) != -1)
                            return true;
                    }
                    finally
                    {
                        Sync.ReleaseReaderLock();
                    }
                }
            }
            catch (NullReferenceException) { }
            catch (Exception e)
            {
                if (NCacheLog != null) NCacheLog.Error("DistributionMgr.VerifyTemporaryOwnership", e.ToString());
            }
            return false;
        }

        private ArrayList GetExistingMembersAddress()
        {
            // Only IP strings are kept, so ports are dropped and two members on one host both give
            // the same string. The Stop branch of GetMaps uses this to test whether a transfer
            // source is still alive.
            ArrayList addresses = new ArrayList();
            if (_existingMembers != null)
            {
                foreach (Address address in _existingMembers)
                {
                    addresses.Add(address.IpAddress.ToString());
                }
            }
            return addresses;
        }

        internal override void ExitMaintenceMode()
        {
            // With no orphaned buckets, IsPreviousNode and HasUndermaintenceReplica return false
            // and GetUndermaintenceReplica returns null. The saved mirror state is dropped as
            // well, so a later RevertOldState has nothing to restore.
            _orphanedBuckets = null;

            if (_mirrorManager != null)
            {
                _mirrorManager.ResetOldState();
            }
        }

        /// <summary>
        /// Returns all the information related to distribution
        /// maintained at the local node.
        /// </summary>
        /// <returns>Object encapsulating Distribution infomration</returns>
        public override DistributionInfo GetDistributionInfo()
        {
            return new DistributionInfo
            {
                DistributionMaps = new DistributionMaps(InstalledHashMap, BucketsOwnershipMap),
                BucketsStats = BucketStats,
                CacheNodes = MirrorMgr.CacheNodes,
                PartitionNodesInfo = PartNodesInfo,
                MapVersion = MapVersion

            };
        }
    }
}
