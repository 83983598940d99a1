/*
 * Picks a replica for this node's module subgroup and forwards module operations to it, either by
 * queueing them on an asynchronous replicator or by sending a batch straight to the replica as a
 * cluster message. SetReplicationData must run first to fill in the cluster service and the
 * subgroup name. StartReplication then reads the current subgroup from SubGroups. Only when the
 * local node is that subgroup's coordinator does it record the replica and start the replicator.
 * Operations are dropped, not failed, whenever no replica is set.
 */
using System;
using System.Collections;
using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Module;

namespace Alachisoft.NCache.Extensibility.Module
{
    public class CachingModuleReplicationManager : IReplicationHandler
    {
        /// <summary>
        /// Created at most once, by StartAsyncReplicator, and null until then;
        /// IsReplicatorQueueFull reads it without a null check.
        /// </summary>
        private protected AsyncItemReplicator _asyncReplicator;
        /// <summary>
        /// Maps subgroup name to ModuleSubCluster; GetReplicaNode and GetCoordinatorNode enumerate
        /// it under its SyncRoot.
        /// </summary>
        protected IDictionary _subgroups = Hashtable.Synchronized(new Hashtable());
        private CacheRuntimeContext _context;
        protected string _subgroupid = string.Empty;
        private ClusterService _clusterService;
        /// <summary>
        /// Set only by StartReplication, and only when the local node coordinates its subgroup.
        /// </summary>
        protected Address otherReplica;
        protected PartitionedReplicaDistributionManager _distributionManager;
        /// <summary>
        /// Holds one batch that was not sent because the replica was not an active server. A later
        /// unsent batch replaces it, and it is sent ahead of the next batch that can be delivered.
        /// </summary>
        Function _UndelivedOperation;

        internal CachingModuleReplicationManager(CacheRuntimeContext context)
        {
            _context = context;
        }

        public ModuleSubCluster CurrentSubCluster
        {
            get { return GetSubCluster(SubGroupId); }
        }

        public bool IsReplicatorQueueFull
        {
            get { return _asyncReplicator.ReplicatorQueueSizeHitMaxLimit; }
            set { _asyncReplicator.ReplicatorQueueSizeHitMaxLimit = value; }
        }

        internal ClusterService Cluster
        {
            get { return _clusterService; }
            set { _clusterService = value; }
        }

        public Address OtherReplica
        {
            get { return otherReplica; }
        }

        public string SubGroupId
        {

            get { return _subgroupid; }
            set { _subgroupid = value; }

        }

        public IDictionary SubGroups
        {
            get { return _subgroups; }
            set { _subgroups = value; }
        }

        internal PartitionedReplicaDistributionManager DistributionManager
        {
            get { return _distributionManager; }
            set { _distributionManager = value; }
        }

        internal ModuleSubCluster GetSubCluster(string name)
        {
            if (name == null)
                return null;
            return (ModuleSubCluster)_subgroups[name];
        }

        /// <summary>
        /// Wraps the whole batch in one Replicate function. userPayLoads must be a
        /// ClusteredArrayList, otherwise the cast fails and surfaces as GeneralFailureException.
        /// The call does nothing when no replica is set.
        /// </summary>
        public void ReplicateOperations(IList opCodes, IList info, IList userPayLoads, IList compilationInfo, ulong seqId, long viewId)
        {
            try
            {
                if (otherReplica != null)
                {
                    byte opCode = ReplicationOperation.Replicate;
                    Function replicatingOperation = new Function(opCode, new object[] { opCodes, info, compilationInfo, seqId, viewId }, true);
                    replicatingOperation.UserPayload = (object[])((ClusteredArrayList)userPayLoads).ToArray();

                    if (ShouldContinueReplication())
                    {
                        // Sending the held batch first keeps the replica receiving batches in the
                        // order they were produced.
                        if(_UndelivedOperation != null)
                        {
                            Cluster.SendMessage(otherReplica, _UndelivedOperation, ClusterMessageType.Message, true, Priority.High);
                            _UndelivedOperation = null;
                        }
                        Cluster.SendMessage(otherReplica, replicatingOperation, ClusterMessageType.Message, true, Priority.High);
                    }
                    else {
                        _UndelivedOperation = replicatingOperation;
                    }
                }
            }
            catch (Runtime.Exceptions.CacheException)
            {
                throw;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Any exception other than the three rethrown above is wrapped, with the original
                // kept as the inner exception.
                throw new Runtime.Exceptions.GeneralFailureException(exc.Message, exc);
            }
        }

        /// <summary>
        /// Has no effect for local topology. It reads DistributionManager through GetSubGroupName,
        /// so that must be set first; any failure there is swallowed and SubGroupId keeps its
        /// previous value.
        /// </summary>
        public void SetReplicationData()
        {
            if (_context.CacheTopology != CacheTopology.Local)
            {
                ClusterCacheBase clus = _context.CacheImpl as ClusterCacheBase;
                if (clus != null)
                {
                    Cluster = clus.Cluster;
                }
                try
                {
                    SubGroupId = GetSubGroupName();
                }
                catch (Exception) { }
            }
        }

        public Address GetReplicaNode(Address mainNode)
        {
            // Overwrites the caller's address port with the coordinator's port, so a main node
            // given with another port can still match a subgroup coordinator. The caller's object
            // is changed, and Cluster.Coordinator must be non-null.
            mainNode.Port = Cluster.Coordinator.Port;
            
            Address result = null;
            if (SubGroups != null)
            {
                lock (SubGroups.SyncRoot)
                {
                    // There is no break, so if several subgroups share this coordinator, the last
                    // one enumerated wins; the result is null if none match.
                    foreach (ModuleSubCluster subGroup in SubGroups.Values)
                    {
                        if (subGroup.Coordinator != null && subGroup.Coordinator.CompareTo(mainNode) == 0)
                        {
                            result = subGroup.ReplicaNode;
                        }
                    }
                }
            }
            return result;
        }

        public Address GetCoordinatorNode(Address replicaNode)
        {
            
            Address result = null;
            if (SubGroups != null)
            {
                lock (SubGroups.SyncRoot)
                {
                    foreach (ModuleSubCluster subGroup in SubGroups.Values)
                    {
                        if (subGroup.ReplicaNode != null)
                        {
                            // Each replica's port is copied into the caller's address before
                            // comparing, so ports never differ in the comparison. The argument
                            // ends up holding the last port copied.
                            replicaNode.Port = subGroup.ReplicaNode.Port;
                            if (subGroup.ReplicaNode.CompareTo(replicaNode) == 0)
                            {
                                result = subGroup.Coordinator;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With no source, the lookup uses the local IP address string. A cache started as a mirror
        /// takes the mirror group name, any other takes the node group. The result is an empty
        /// string when no group info is found.
        /// </summary>
        public string GetSubGroupName(Address src = null)
        {
            Common.Mirroring.GroupInfo info = DistributionManager.MirrorMgr.GetGroupInfo(src == null ? Cluster.LocalAddress.IpAddress.ToString() : src.ToString());
            string groupName = string.Empty;
            if (info != null)
            {
                groupName = _context.CacheImpl.IsStartedAsMirror ? info.MirrorGroup : info.NodeGroup;
            }
            return groupName;
        }

        public void StartReplication()
        {
            // Cleared first so a node that no longer coordinates stops sending:
            // ShouldContinueReplication then returns false and enqueues are dropped.
            otherReplica = null;
            if (CurrentSubCluster != null && CurrentSubCluster.IsCoordinator(Cluster.LocalAddress))
            {
                UpdateReplica(true);
                if (otherReplica != null)
                {
                    StartAsyncReplicator();
                }              
            }         
        }


        private void UpdateReplica(bool isSubCordinator)
        {
            if (isSubCordinator)
            {
                otherReplica = CurrentSubCluster.ReplicaNode;
            }
        }

        private void StartAsyncReplicator()
        {
            if (_asyncReplicator == null)
            {
                // The replicator receives this manager as its handler along with a 30-second
                // TimeSpan. Because of the null check, a second StartReplication reuses the
                // existing replicator.
                _asyncReplicator = new AsyncItemReplicator(_context, this, new TimeSpan(0, 0, 30));
                _asyncReplicator.Start();
                _asyncReplicator.LimitOperationsToCacheSize = true;
                _context.NCacheLog.CriticalInfo("AsyncCachingModule.StartAsyncReplicator", "Asynchronous Replicator is started for Module Data Replication.");

            }
        }

        public void ReplicateOperations(string module, byte[] operationBytes, ModuleOperationContext operationContext)
        {
            // A null key skips the bucket ownership check in EnqueOperationForReplication, and
            // both sizes are passed as zero.
            EnqueOperationForReplication(null, ReplicationOperation.ModuleOperation, new object[] { module, operationBytes, operationContext }, 0, null, 0);
        }

        private void EnqueOperationForReplication(object key, int opCode, object data, int size, Array userPayLoad, long payLoadSize)
        {
            // A keyed operation is replicated only if the local node permanently owns the key's
            // bucket, and the key must be a string.
            if (key != null && !DistributionManager.VerifyPermanentOwnership(DistributionManager.GetBucketId((string)key), Cluster.LocalAddress))
            {
                return;
            }
            if (_asyncReplicator != null)
            {
                ReplicationOperation replicationInfo = GetReplicationOperation(opCode, data, size, userPayLoad, payLoadSize);

                // The operation is dropped silently when the queue has hit its limit or no replica
                // is set.
                if (!IsReplicatorQueueFull)
                {
                    if (otherReplica != null)
                    {
                        _asyncReplicator.EnqueueOperation(key, replicationInfo);
                    }
                }
            }
        }

        private ReplicationOperation GetReplicationOperation(int opCode, object info, int operationSize, Array userPayLoad, long payLoadSize)
        {
            return new ReplicationOperation(new DictionaryEntry(opCode, info), operationSize, userPayLoad, payLoadSize);
        }

        public bool ShouldContinueReplication()
        {
            // True only when a replica is chosen and it is currently among the cluster's active
            // servers.
            if (otherReplica != null && Cluster.ActiveServers.Contains(otherReplica))
            {
                return true;
            }

            return false;
        }
    }
}
