/*
 * Handles membership changes for a partition-of-replicas server cache, routes incoming cluster
 * messages to their handlers by opcode, and runs an asynchronous replicator towards one replica
 * node. On a join or leave, the sub-groups are reshuffled under SubGroups.SyncRoot, the mirror
 * manager's ring and this node's sub-group id are updated, and resetSequence is raised if the
 * current sub-cluster changed. Only after that does the base class decide whether the change
 * counts. Stats, distribution, module, bucket and persistence bookkeeping follow only when the
 * base accepts. State shared across these paths includes _notifyHashmapChange, doStateTransfer,
 * otherReplica, asyncReplicator and _stats.
 */
namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    using System;
    using System.Collections;
    using System.Threading;
    using System.Collections.Generic;
    using System.Linq;

    using Alachisoft.NCache.Caching.Statistics;
    using Alachisoft.NCache.Caching.CacheLoader;
    using Alachisoft.NCache.Common.Caching;
    using Alachisoft.NCache.Common.DataStructures;
    using Alachisoft.NCache.Common.DataStructures.Clustered;
    using Alachisoft.NCache.Common.Enum;
    using Alachisoft.NCache.Common.Net;
    using Alachisoft.NCache.Common.Logger;
    using Alachisoft.NCache.Common.Monitoring;
    using Alachisoft.NCache.Common.Threading;
    using Alachisoft.NCache.Common.Util;
    using Alachisoft.NCache.Caching.Messaging;
    using Alachisoft.NCache.Common.Mirroring;
    using Alachisoft.NCache.Config;
    using Alachisoft.NCache.Config.Dom;
    using Alachisoft.NCache.Serialization;
    using Alachisoft.NCache.Common.Stats;
    using Alachisoft.NCache.Caching.Topologies.Persistence;
    using Alachisoft.NCache.Caching.Queries;
    using Alachisoft.NCache.Caching.Util;
    using Runtime.Exceptions;
    using Alachisoft.NCache.Cache.Caching.Topologies.Clustered;
    
    /// <summary>
    /// Summary description for PartitionOfReplicasServerCache.
    /// </summary>
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, IReplicationHandler
    {
        private void TransferCQState()
        {
            // The transfer manager is built around this cache and its query analyzer, and pulls
            // continuous-query state from the current cluster coordinator.
            ContinuousQueryStateTransferManager continuousQueryStateTransferManager = new ContinuousQueryStateTransferManager(this, QueryAnalyzer);
            continuousQueryStateTransferManager.TransferState(this.Cluster.Coordinator);
            // VirtualUnlimitedSpace is cleared only after TransferState returns, so the internal
            // cache keeps that flag for the whole transfer.
            _internalCache.VirtualUnlimitedSpace = false;
        }

        /// <summary>
        /// Does nothing at this level; it is virtual so a derived topology can deliver queued
        /// operations at this point.
        /// </summary>
        protected virtual void DeliverPendingOperations()
        {
            return;
        }

        protected virtual void StartAsyncReplicator()
        {
            // A replicator is created only when none exists, so repeated calls while one is
            // running leave it untouched.
            if (asyncReplicator == null)
            {
                // The replicator is built with this cache and a two-second TimeSpan.
                asyncReplicator = new AsyncItemReplicator(_context, this, new TimeSpan(0, 0, 2));
                // Maintenance info is handed over, and the release event subscribed, only when the
                // cluster is under maintenance and the distribution manager reports this node as
                // the previous node.
                if(IsClusterUnderMaintenance() && DistributionMgr.IsPreviousNode())
                {
                    asyncReplicator.MaintenanceInfo = _cluster.MaintenanceInfo;
                    _cluster.ReleaseMaintenanceResourcesEvent += ReleaseMaintenanceResources;
                }
                asyncReplicator.Start();
                Context.NCacheLog.CriticalInfo("AsyncPOR.StartAsyncReplicator", "Asynchronous Replicator is started for Data Replication.");
            }
        }

        protected virtual void StopAsyncReplicator()
        {
            // Requires asyncReplicator to be non-null, because it is dereferenced directly.
            // Setting the field to null afterwards lets a later StartAsyncReplicator build a fresh
            // instance.
            asyncReplicator.Stop(false);
            asyncReplicator = null;
            Context.NCacheLog.CriticalInfo("AsyncPOR.StopAsyncReplicator", "Asynchronous Replicator is stopped.");
        }


        protected virtual void UpdateReplica(bool isSubCoordinator)
        {
            // Only a sub-coordinator picks a replica. It takes the first member of its sub-cluster
            // that is not the coordinator. For example, members [A (coordinator), B, C] give
            // otherReplica = B. When this node is not the sub-coordinator, or no other member
            // exists, otherReplica is left as it was.
            if (isSubCoordinator)
            {
                foreach (Address node in CurrentSubCluster.Members)
                {
                    if (!node.Equals(CurrentSubCluster.Coordinator))
                    {
                        otherReplica = node;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// starts the tasks related to active replica like TaskExpiration. runs only if started as mirror
        /// </summary>
        private void StartActiveRelatedTasks()
        {
            // Both conditions must hold: with no expiry manager, or on a node not started as
            // mirror, neither expiry nor the message manager's interval is touched.
            if (_context.ExpiryMgr != null)
            {
                if (IsStartedAsMirror)
                {
                    _context.ExpiryMgr.Start();
                    // The message manager's expiration interval is aligned with the expiry
                    // manager's clean interval.
                    _context.MessageManager.SetExpirationInterval(_context.ExpiryMgr.CleanInterval);
                }
            }
        }

        public override void WindUpReplicatorTask()
        {
            // Null-checked, so this is a no-op when no replicator has been started or one has
            // already been stopped.
            if (asyncReplicator != null)
                asyncReplicator.WindUpTask();
        }

        public override void WaitForReplicatorTask(long interval)
        {
            // Blocks for up to the given interval only when a replicator exists; otherwise it
            // returns at once.
            if (asyncReplicator != null)
                asyncReplicator.WaitForShutDown(interval);
        }

        /// <summary>
        /// A member has joined the cluster check distribution
        /// </summary>
        public override bool OnMemberJoined(Address address, NodeIdentity identity)
        {
            // Equivalent to _notifyHashmapChange = !identity.IsStartedAsMirror. A mirror joining
            // does not flag a hashmap change, while any other node does. OnMemberLeft applies the
            // same rule.
            if (identity.IsStartedAsMirror)
            {
                _notifyHashmapChange = false;
            }
            else
            {
                _notifyHashmapChange = true;
            }

            // The sub-cluster is captured before reshuffling so the comparison further down can
            // detect whether this node's group changed.
            SubCluster old = CurrentSubCluster;

            lock (SubGroups.SyncRoot)
            {
                // Passing true tells ShuffleSubGroups this is a join; OnMemberLeft passes false.
                SubGroups = ShuffleSubGroups(address, identity, true);
                // As at a leave, a member that holds maps puts a partition's holder back in the ring as it joins (the coordinator's view comes later).
                if (!identity.IsStartedAsMirror && DistributionMgr.InstalledHashMap != null) ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr.AddNode(address.IpAddress.ToString());

                // identify the current sub-group:
                GroupInfo gi = ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr.GetGroupInfo(Cluster.LocalAddress.IpAddress.ToString());
                // When the mirror manager has no group info for this node's IP, _subgroupid keeps
                // its previous value. Otherwise a mirror takes its MirrorGroup and any other node
                // its NodeGroup.
                if (gi != null)
                    _subgroupid = _isStartedAsMirror ? gi.MirrorGroup : gi.NodeGroup;
            }

            // resetSequence is only ever set here, never cleared, so it stays raised until code
            // elsewhere resets it.
            if (!object.Equals(old, CurrentSubCluster))
                resetSequence = true;

            // If sub-coordinator of partition has changed and Write Behind is enabled, initiate write behind queue sync to safeguard against node failure
            if (old != null && CurrentSubCluster != null &&
                _isStartedAsMirror && old.Coordinator != null &&
                !old.Coordinator.Equals(CurrentSubCluster.Coordinator) &&
                _context.DsMgr != null &&
                _context.DsMgr.IsWriteBehindEnabled)
                {
                // The source handed over is the joining node's address, and false is passed, where
                // a leave passes true.
                _context.DsMgr._writeBehindAsyncProcess.StartExecutionOfTasksForSource(address.ToString(), false);
            }

            if (_context.ExpiryMgr != null)
            {
                // The expiry manager is only ever switched to sub-coordinator mode here; a join
                // never sets it back to false.
                if (CurrentSubCluster != null && CurrentSubCluster.IsCoordinator)
                {
                    _context.ExpiryMgr.IsSubCoordinatorNode = true;
                }
            }

            // Everything above has already run even if the base rejects the join, in which case
            // false is returned and no stats, distribution or bucket state changes.
            if (base.OnMemberJoined(address, identity))
            {
                // A node without storage is accepted by the base but reported as not joined, and
                // none of the steps below run for it.
                if (!((Identity)identity).HasStorage)
                    return false;

                // Map-reduce handling is told of the join before the new node is recorded in stats
                // or the distribution manager.
                MapReduceOperation context = new MapReduceOperation();
                context.OpCode = MapReduceOpCodes.OnMemberJoined;
                HandleMapReduceOperation(context);

                NodeInfo	  nodeInfo      = new NodeInfo(address, identity.IsStartedAsMirror);

                // The renderer address is set only when one was announced; IsInproc is true when
                // the renderer port carries the INPROC special value.
                if (identity.RendererAddress != null)
                    nodeInfo.RendererAddress = new Address(identity.RendererAddress, identity.RendererPort);

                nodeInfo.IsInproc       = identity.RendererPort == RendererPortSpecialValue.INPROC;
                nodeInfo.SubgroupName   = identity.SubGroupName;

                // The shared node list is mutated under its SyncRoot, matching the removal in
                // OnMemberLeft.
                lock (_stats.Nodes.SyncRoot)
                {
                    _stats.Nodes.Add(nodeInfo);
                }

                // SubgroupNodes is created lazily, and keys are lowercased, so "Part1" and "part1"
                // share one list. An address already in the list is not added twice.
                if (_stats.SubgroupNodes == null)
                    _stats.SubgroupNodes = new Hashtable();

                if (_stats.SubgroupNodes.Contains(identity.SubGroupName.ToLower()))
                {
                    ArrayList list = _stats.SubgroupNodes[identity.SubGroupName.ToLower()] as ArrayList;
                    if (!list.Contains(address))
                        list.Add(address);
                }
                else
                {
                    ArrayList nodes = new ArrayList();
                    nodes.Add(address);
                    _stats.SubgroupNodes[identity.SubGroupName.ToLower()] = nodes;
                }

                // Order matters: the distribution manager and the cache root's modules learn of
                // the member before UpdateLocalBuckets recomputes this node's buckets.
                DistributionMgr.OnMemberJoined(address, identity);
                _context.CacheRoot.OnModuleMemberJoined(address, identity);
                UpdateLocalBuckets();

                // When the joining address is this node itself, its NodeInfo also becomes the
                // local node in stats.
                if (LocalAddress.CompareTo(address) == 0)
                {
                    _stats.LocalNode = nodeInfo;
                }

                // Only out-of-process nodes are registered as servers, keyed by address and
                // renderer port.
                if (!nodeInfo.IsInproc)
                {
                    AddServerInformation(address, identity.RendererPort, nodeInfo.ConnectedClients.Count);
                }

                // Every accepted join with storage requests a state transfer.
                doStateTransfer = true;

                // The size-expansion observer hears of joins only on a node responsible for data
                // persistence, and only if an observer exists.
                if (IsResponsibleForDataPersistence)
                {
                    _cacheSizeExpansionObserver?.OnMemberJoined(address, identity);
                }

                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServer.OnMemberJoined()", "Partition extended: " + address);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A member has left the cluster remove distribution
        /// and deal with bucket of the member that left
        /// </summary>
        public override bool OnMemberLeft(Address address, NodeIdentity identity)
        {
            if (identity.IsStartedAsMirror)
            {
                // Same rule as on join: a mirror leaving does not flag a hashmap change.
                _notifyHashmapChange = false;
            }
            else
            {
                _notifyHashmapChange = true;
            }
            // An already-raised flag is never lowered here. When the flag is false, it becomes
            // true for a non-mirror leaving and stays false for a mirror leaving.
            if (!doStateTransfer)
            {
                doStateTransfer = identity.IsStartedAsMirror ? false : true;
            }
            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedReplica.OnMemberLeft", "Leaving Node: Address=" + address.ToString() + "; Identity=" + identity.ToString());

            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedServer.OnMemberLeft", "StateTransferFlag: " + doStateTransfer.ToString());

            // These checks run before the sub-groups are reshuffled, so CurrentSubCluster still
            // describes the group the leaving node belonged to. Here the leaving node was this
            // node's sub-coordinator, and its write-behind tasks are taken over with true, unlike
            // the false passed on join.
            // A replica the ring has filed under another partition has no sub-cluster of its own here.
            if (CurrentSubCluster?.IsCoordinator == false && object.Equals(CurrentSubCluster.Coordinator, address) &&
                _context.DsMgr != null &&
                _context.DsMgr.IsWriteBehindEnabled)
            {
                _context.DsMgr._writeBehindAsyncProcess.StartExecutionOfTasksForSource(address.ToString(), true);
            }

            // On a non-coordinator node, during maintenance, if the mirror manager names this node
            // as the replica of the leaving one, the persistence store is started, and then only
            // when persistence is enabled.
            if (CurrentSubCluster?.IsCoordinator == false && IsClusterUnderMaintenance() && ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr.IsReplicaNode(LocalAddress.IpAddress.ToString(), address.IpAddress.ToString()))
            {
                _context.NCacheLog.CriticalInfo("OnMemberLeft", "This node is replica of the node that is down for maintenance so starting persistence thread on replica.");
                if (_context.CacheImpl != null && _context.CacheImpl.IsPersistenceEnabled)
                {
                    _context?.DataPersistenceStore?.Start();
                }
            }


            // Captured before reshuffling, as in OnMemberJoined, to detect a sub-cluster change.
            SubCluster old = CurrentSubCluster;

            lock (SubGroups.SyncRoot)
            {
                SubGroups = ShuffleSubGroups(address, identity, false);
                // The ring loses a partition's holder that left here as the coordinator's maps take it off (the view comes later), so the partition named is one still here.
                if (!identity.IsStartedAsMirror) ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr.RemoveNode(address.IpAddress.ToString());

                // identify the current sub-group:
                GroupInfo gi = ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr.GetGroupInfo(Cluster.localIp);
                // This node is looked up by Cluster.localIp here, whereas the join path uses
                // LocalAddress's IP string.
                if (gi != null)
                    _subgroupid = _isStartedAsMirror ? gi.MirrorGroup : gi.NodeGroup;
            }

            if (!object.Equals(old, CurrentSubCluster))
                resetSequence = true;

            // As on join, the sub-group reshuffle above has already run whether or not the base
            // accepts the leave.
            if (base.OnMemberLeft(address, identity))
            {
                MapReduceOperation context = new MapReduceOperation();
                context.OpCode = MapReduceOpCodes.OnMemberLeft;
                HandleMapReduceOperation(context);

                // The leaving node is expected to be in stats: nodeInfo is dereferenced below
                // without a null check.
                NodeInfo nodeInfo = _stats.GetNode(address);

                // we try to remove all the registered clients of the node
                // that has left the cluster...
                if (_context.ConnectedClients != null)
                {
                    // The clients that were connected through the dead node are disconnected with
                    // the current time, and modules are told which ones went away.
                    List<string> clientsFromDeadNodeToDisconnect = _context.ConnectedClients.ClientsDisconnected(nodeInfo.ConnectedClients, nodeInfo.Address, DateTime.Now);
                    RaiseModulesOfDeadClientEvent(clientsFromDeadNodeToDisconnect);
                }

                lock (_stats.Nodes.SyncRoot)
                {
                    _stats.Nodes.Remove(nodeInfo);
                }

                // The address is removed from its lowercased sub-group list, and a list that
                // becomes empty is dropped entirely, so no empty sub-group entry remains.
                if (_stats.SubgroupNodes != null && identity.SubGroupName != null && _stats.SubgroupNodes.Contains(identity.SubGroupName.ToLower()))
                {
                    ArrayList list = _stats.SubgroupNodes[identity.SubGroupName.ToLower()] as ArrayList;
                    list.Remove(address);
                    if (list.Count == 0)
                        _stats.SubgroupNodes.Remove(identity.SubGroupName.ToLower());
                }

                // The distribution manager and modules are updated before the replica target and
                // local buckets are recomputed below.
                DistributionMgr.OnMemberLeft(address, identity);
                _context.CacheRoot.OnModuleMemberLeft(address, identity);

                //If the repica server node is preceived leaving the cluster 
                //we would stop replicating to it.
                if (address.Equals(otherReplica))
                {
                    // The replicator is stopped before otherReplica is cleared, so the new target
                    // is chosen from the sub-cluster as it stands after the reshuffle. For
                    // example, if this node is coordinator of [A, B], B leaves and C has arrived,
                    // C becomes the target and a new replicator starts. A non-coordinator ends
                    // with no replica and no replicator.
                    StopAsyncReplicator();
                    otherReplica = null;
                    // A view installed before this leave may have filed the partition's next replica already.
                    UpdateReplica(CurrentSubCluster?.IsCoordinator == true);
                    if (otherReplica != null) StartAsyncReplicator();
                }

                // For each datagroup held at the leaving node's partition, the address is removed
                // from that partition's address list. A partition with no addresses left is
                // dropped, and a datagroup with no partitions left is dropped.
                // DatagroupsAtPartition itself is left unchanged.
                if (identity.SubGroupName != null && _stats.DatagroupsAtPartition.Contains(identity.SubGroupName))
                {
                    ArrayList datagroups = (ArrayList)_stats.DatagroupsAtPartition[identity.SubGroupName];

                    if (datagroups != null && datagroups.Count > 0)
                    {
                        foreach (string datagroup in datagroups)
                        {
                            if (_stats.PartitionsHavingDatagroup.Contains(datagroup))
                            {
                                Hashtable partitionsTable = (Hashtable)_stats.PartitionsHavingDatagroup[datagroup];

                                if (partitionsTable != null)
                                {
                                    if (partitionsTable.Contains(identity.SubGroupName))
                                    {
                                        ArrayList addressList = (ArrayList)partitionsTable[identity.SubGroupName];
                                        if (addressList != null)
                                        {
                                            if (addressList.Contains(address))
                                                addressList.Remove(address);
                                            if (addressList.Count == 0)
                                                partitionsTable.Remove(identity.SubGroupName);
                                        }
                                    }
                                    if (partitionsTable.Count == 0)
                                        _stats.PartitionsHavingDatagroup.Remove(datagroup);
                                }
                            }
                        }
                    }
                }

                // Local buckets are recomputed after the distribution manager has processed the
                // leave.
                UpdateLocalBuckets();

                //close the state-transfer correspondent
                if (_corresponders != null)
                {
                    // A state-transfer corresponder opened for the leaving node is disposed and
                    // forgotten.
                    StateTxfrCorresponder corr = _corresponders[address] as StateTxfrCorresponder;
                    if (corr != null)
                    {
                        corr.Dispose();
                        _corresponders.Remove(address);
                        // Storage capacity is restored only when more than two servers remain in
                        // the cluster's server list, and only when a corresponder existed for the
                        // leaving node.
                        if (_cluster.Servers.Count > 2)
                        {
                            RestoreStorageCapacity();
                        }
                    }
                }

                //remove the clients of the node
                if (!nodeInfo.IsInproc)
                {
                    // Mirrors the join: only out-of-process nodes were registered as servers, so
                    // only they are removed.
                    RemoveServerInformation(address, identity.RendererPort);
                }

                if (IsResponsibleForDataPersistence)
                {
                    // A persistence-responsible node reloads data only when another node left and
                    // this node coordinates its sub-cluster. Bucket loading status is logged only
                    // at info level.
                    if (!address.Equals(LocalAddress))
                    {
                        if (CurrentSubCluster.IsCoordinator)
                        {
                            _loadingJob?.LoadData();

                            if (NCacheLog.IsInfoEnabled)
                                _internalCache?.LogLoadingStatusOfBuckets();
                        }
                    }

                    // Unlike the reload, the observer is told of every accepted leave, including
                    // this node's own.
                    _cacheSizeExpansionObserver?.OnMemberLeft(address, identity);
                }

                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServer.OnMemberLeft()", "Partition shrunk: " + address);

                return true;
            }

            return false;
        }

        public override object HandleClusterMessage(Address src, Function func)
        {
            // Handlers that produce a value return it directly. Cases that break, such as
            // AckStateTxfr, UnLock or ExpandCacheSize, run their handler and then also fall
            // through to base.HandleClusterMessage, as does any opcode not listed here.
            switch (func.Opcode)
            {
                case (byte)OpCodes.Hashmap:
                    return handlePresenceAnnouncement(src, func.Operand);
                case (byte)OpCodes.Count:
                    return handleCount();
                case (byte)OpCodes.Get:
                    return handleGet(func.Operand);
                case (byte)OpCodes.Add:
                    // Add, Insert and Remove pass IsStartedAsMirror, so the handler knows whether
                    // this node holds a mirror copy.
                    return handleAdd(src, func.Operand, func.UserPayload, IsStartedAsMirror);
                case (byte)OpCodes.Insert:
                    return handleInsert(src, func.Operand, func.UserPayload, IsStartedAsMirror);
                case (byte)OpCodes.AddDepKeyList:
                    return handleAddDepKeyList(func.Operand);
                case (byte)OpCodes.RemoveDepKeyList:
                    return handleRemoveDepKeyList(func.Operand);
                case (byte)OpCodes.ReqStatus:
                    return handleReqStatus();
                case (byte)OpCodes.Remove:
                    return handleRemove(src, func.Operand, IsStartedAsMirror);
                case (byte)OpCodes.RemoveRange:
                    return handleRemoveRange(func.Operand);
                case (byte)OpCodes.RemoveGroup:
                    return handleRemoveGroup(func.Operand);
                case (byte)OpCodes.Clear:
                    return handleClear(src, func.Operand);
                case (byte)OpCodes.KeyList:
                    return handleKeyList();
                case (byte)OpCodes.OldNotifyAdd:
                    return handleOldNotifyAdd(func.Operand);
                case (byte)OpCodes.OldNotifyUpdate:
                    return handleOldNotifyUpdate(func.Operand);
                case (byte)OpCodes.OldNotifyRemove:
                    return handleOldNotifyRemoval(func.Operand);
                case (byte)OpCodes.NotifyAdd:
                    return handleNotifyAdd(func.Operand);
                case (byte)OpCodes.NotifyUpdate:
                    return handleNotifyUpdate(func.Operand);
                case (byte)OpCodes.NotifyRemove:
                    return handleNotifyRemoval(func.Operand);
                case (byte)OpCodes.NotifyBulkRemove:
                    return handleNotifyBulkRemoval(func.Operand);
                case (byte)OpCodes.NotifyClear:
                    return handleNotifyCacheCleared();
                case (byte)OpCodes.Search:
                    return handleSearch(func.Operand);
                case (byte)OpCodes.SearchEntries:
                    return handleSearchEntries(func.Operand);
                case (byte)OpCodes.DeleteQuery:
                    return handleDeleteQuery(func.Operand);
                case (byte)OpCodes.VerifyDataIntegrity:
                    return handleVerifyDataIntegrity(func.Operand);
                case (byte)OpCodes.GetGroupInfo:
                    return handleGetGroupInfo(func.Operand);
                case (byte)OpCodes.Contains:
                    return handleContains(func.Operand);
                case (byte)OpCodes.GetKeys:
                    return handleGetKeys(func.Operand);
                case (byte)OpCodes.GetData:
                    return handleGetData(func.Operand);
                case (byte)OpCodes.GetGroup:
                    return handleGetGroup(func.Operand);
                case (byte)OpCodes.AckStateTxfr:
                    handleAckStateTxfr(func.Operand, src);
                    break;
                case (byte)OpCodes.AnnounceStateTxfr:
                    handleAnnounceStateTransfer(func.Operand, src);
                    break;
                case (byte)OpCodes.LockBuckets:
                    return handleLockBuckets(func.Operand);
                case (byte)OpCodes.ReleaseBuckets:
                    handleReleaseBuckets(func.Operand, src);
                    break;
                case (byte)OpCodes.TxfrBucket:
                    return handleTransferBucket(src, func.Operand);
                case (byte)OpCodes.SignalStateTxfrEnd:
                    handleSignalEndOfStateTxfr(src);
                    break;
                case (byte)OpCodes.UpdateIndex:
                    return handleUpdateIndex(func.Operand);
                case (byte)OpCodes.Lock:
                    return handleLock(func.Operand);
                case (byte)OpCodes.UnLock:
                    handleUnLock(func.Operand);
                    break;
                case (byte)OpCodes.IsLocked:
                    return handleIsLocked(func.Operand);
                case (byte)OpCodes.GetTag:
                    return handleGetTag(func.Operand);
                case (byte)OpCodes.ReplicateOperations:
                    return handleReplicateOperations(src, func.Operand, func.UserPayload);
                case (byte)OpCodes.GetKeysByTag:
                    return handleGetKeysByTag(func.Operand);
                case (byte)OpCodes.UnRegisterCQ:
                    return handleUnRegisterCQ(func.Operand);
                case (byte)OpCodes.RegisterCQ:
                    return handleRegisterCQ(func.Operand);
                case (byte)OpCodes.SearchCQ:
                    return handleSearchCQ(func.Operand);
                case (byte)OpCodes.SearchEntriesCQ:
                    return handleSearchEntriesCQ(func.Operand);
                case (byte)OpCodes.RemoveByTag:
                    return handleRemoveByTag(func.Operand);
                case (byte)OpCodes.MakeBridgeTargetCacheActive:
                    return handleMakeBridgeTargetCacheActive(func.Operand);
                case (byte)OpCodes.ContinueReplication:
                    return handleContinueReplication(func.Operand);
                case (byte)OpCodes.GetNextChunk:
                    return handleGetNextChunk(src, func.Operand);
                case (byte)OpCodes.InStateTransfer:
                    return handleInStateTransfer(src, func.Operand);
                case (byte)OpCodes.StopBucketLogging:
                    return handleStopBucketLogging(func.Operand);
                case (byte)OpCodes.GetMessageCount:
                    return handleMessageCount(func.Operand);
                case (byte)OpCodes.LockModuleBuckets:
                    return handleLockModuleBuckets(func.Operand);
                case (byte)OpCodes.TransferModuleBucket:
                    return handleTransferModuleBucket(src, func.Operand);
                case (byte)OpCodes.SignalModulesStateTxfrEnd:
                    handleSignalEndOfModuleStateTxfr(func.Operand, src);
                    break;
                case (byte)OpCodes.GetEntryAttributeValues:
                    return HandleGetEntryAttributes(func.Operand);
                case (byte)OpCodes.ResetClusterAfterEnteringMaintenanceMode:
                    handleResetClusterAfterMaintaiance();
                    break;
                case (byte)OpCodes.IsBucketLoaded:
                    return handleAreBucketsLoaded(func.Operand);
                case (byte)OpCodes.InformBucketLoaded:
                    HandleInformBucketLoaded(func.Operand);
                    break;
                case (byte)OpCodes.AddHint:
                    return handleAddHint(src, func.Operand);
                case (byte)OpCodes.AddSyncDependency:
                    return handleAddSyncDependency(src, func.Operand);
                case (byte)OpCodes.ExpandCacheSize:
                    HandleExpandCacheSize(func.Operand);
                    break;
                case (byte)OpCodes.ResetExpandedCacheSize:
                    HandleResetExpandedCacheSize();
                    break;
            }
            return base.HandleClusterMessage(src, func);
        }

        /// <summary>
        /// The operand is an optional object[] whose element 0 is the expanded size and element 1
        /// the target size to compensate, both boxed longs (a boxed int would fail the cast).
        /// Missing elements, or a non-array operand, leave 0. For example, {1024L} gives 1024 and
        /// 0.
        /// </summary>
        private void HandleExpandCacheSize(object info)
        {
            long sizeExpanded = 0;
            long targetSizeToCompensate = 0;

            if (info is object[] expansionInfo)
            {
                if (expansionInfo.Length > 0)
                {
                    sizeExpanded = (long)expansionInfo[0];
                }
                if (expansionInfo.Length > 1)
                {
                    targetSizeToCompensate = (long)expansionInfo[1];
                }
            }

            // With persistence and size auto-expansion both on, while the latch has the COMPLETED
            // bit set, the values are only stored in the temp fields, overwriting any earlier
            // pair, and the observer is not called.
            if (IsPersistenceEnabled && ServiceConfiguration.IsSizeAutoExpansionEnabled)
            {
                lock (_sizeExpansionLatch)
                {
                    if (_sizeExpansionLatch.IsAnyBitsSet((byte)StateTransferStatus.COMPLETED))
                    {
                        _expandedCacheSizeTemp = sizeExpanded;
                        _targetSizeToCompensateTemp = targetSizeToCompensate;

                        return;
                    }
                }
            }

            // With no observer, the request is dropped without effect.
            if (_cacheSizeExpansionObserver == null)
            {
                return;
            }

            _cacheSizeExpansionObserver.HandleExpandCacheSize(sizeExpanded, targetSizeToCompensate);
        }

        private void HandleResetExpandedCacheSize()
        {
            if (IsPersistenceEnabled && ServiceConfiguration.IsSizeAutoExpansionEnabled)
            {
                lock (_sizeExpansionLatch)
                {
                    // Same gate as HandleExpandCacheSize: while COMPLETED is set, only a reset
                    // request flag is recorded instead of calling the observer.
                    if (_sizeExpansionLatch.IsAnyBitsSet((byte)StateTransferStatus.COMPLETED))
                    {
                        _isResetSizeRequested = true;

                        return;
                    }
                }
            }

            if (_cacheSizeExpansionObserver == null)
            {
                return;
            }

            _cacheSizeExpansionObserver.HandleResetExpandedCacheSize();
        }

        private void HandleInformBucketLoaded(object info)
        {
            int bucketLoaded = 0;

            // A null operand is ignored. A non-array or empty array still forwards bucket id 0,
            // but only to a state-transfer task of the persistence replica type.
            if (info != null)
            {
                if (info is object[] infoArr)
                {
                    if (infoArr.Length > 0)
                    {
                        bucketLoaded = (int)infoArr[0];
                    }
                }

                if (_porStateTransferTask != null)
                {
                    if (_porStateTransferTask is StateTrxfrReplicaTaskForPersistence task)
                        task.OnBucketLoaded(bucketLoaded);
                }
            }
        }

        private Hashtable handleLockModuleBuckets(object info)
        {
            // Bucket locking for modules is delegated entirely to the cache root, whose Hashtable
            // is returned unchanged.
            return _context.CacheRoot.LockModuleBucketPOR(info);
        }
        private void handleResetClusterAfterMaintaiance()
        {
            // Leaving maintenance mode is left to the distribution manager; with none, the message
            // has no effect.
            if (DistributionMgr != null)
                DistributionMgr.ExitMaintenceMode();
        }

        private object handleStopBucketLogging(object info)
        {
            if (info != null)
            {
                // The operand must be an ArrayList of int bucket ids. Each id is removed from the
                // internal cache's log table, and null is always returned.
                foreach (int bucketId in (info as ArrayList))
                {
                    InternalCache.RemoveFromLogTbl(bucketId);
                }
            }
            return null;
        }

        private object HandleGetEntryAttributes(object operand)
        {
            try
            {
                // Layout: [0] the key, [1] a List<string> of attribute names, [2] the
                // OperationContext.
                object[] parameters = operand as object[];

                return _internalCache.GetEntryAttributeValues(parameters[0], (List<string>)parameters[1], parameters[2] as OperationContext);
            }
            catch (System.Exception)
            {
                // Failures propagate to the caller only when _clusteredExceptions is set;
                // otherwise they are swallowed and null is returned.
                if (_clusteredExceptions)
                    throw;
            }
            return null;
        }

        private object handleInStateTransfer(Address src, object info)
        {
            // Outside maintenance, the answer waits until the view installation latch reports
            // COMPLETED, so the status is read against the installed view.
            if (!IsClusterUnderMaintenance())
            {
                this.Cluster.ViewInstallationLatch.WaitForAny((byte)ViewInstallationStatus.COMPLETED);
            }

            // The result is a boxed bool: true only while this node's status is StateTranfer.
            return (GetNodeStatus() == CacheNodeStatus.StateTranfer); //will return true if node is undergoing state transfer.
        }


        private object handleRemoveByTag(object info)
        {
            if (_internalCache != null)
            {
                // Layout: [0] tags as string[], [1] TagComparisonType, [2] a bool, [3]
                // OperationContext. Null is returned when there is no internal cache.
                object[] infoArray = (object[])info;
                return Local_RemoveTag(infoArray[0] as string[], (TagComparisonType)infoArray[1], (bool)infoArray[2], infoArray[3] as OperationContext);
            }
            return null;
        }


        private object handleSearchEntriesCQ(object info)
        {
            if (_internalCache != null)
            {
                // Layout: [0] ContinuousQuery, [1] and [2] strings, [3] to [5] bools, [6]
                // OperationContext, [7] QueryDataFilters, the same layout handleSearchCQ reads.
                object[] infoArray = (object[])info;

                ContinuousQuery continuousQuery = infoArray[0] as ContinuousQuery;
                OperationContext operationContext = infoArray[6] as OperationContext;
                // The operation context must be non-null, because object pooling is switched off
                // on it before the search.
                operationContext.UseObjectPool = false;

                // A query already known to CQManager is searched by its UniqueId and its
                // registration updated. A new one is searched with the full query and then
                // registered. In both cases the search runs before CQManager is touched.
                if (CQManager.Exists(continuousQuery))
                {
                    QueryResultSet queryResultSet = _internalCache.SearchEntriesCQ(continuousQuery.UniqueId, operationContext);

                    CQManager.Update(continuousQuery, infoArray[1] as string, infoArray[2] as string, (bool)infoArray[3], (bool)infoArray[4], (bool)infoArray[5], (QueryDataFilters)infoArray[7]);

                    return queryResultSet;
                }

                QueryResultSet resultSet = _internalCache.SearchEntriesCQ(continuousQuery, operationContext);
                CQManager.Register(continuousQuery, infoArray[1] as string, infoArray[2] as string, (bool)infoArray[3], (bool)infoArray[4], (bool)infoArray[5], (QueryDataFilters)infoArray[7]);

                return resultSet;
            }
            return null;
        }


        private object handleSearchCQ(object info)
        {
            if (_internalCache != null)
            {
                object[] infoArray = (object[])info;

                ContinuousQuery continuousQuery = infoArray[0] as ContinuousQuery;

                if (CQManager.Exists(continuousQuery))
                {
                    // Same flow as handleSearchEntriesCQ, except that it calls SearchCQ and leaves
                    // the context's UseObjectPool unchanged.
                    QueryResultSet queryResultSet = _internalCache.SearchCQ(continuousQuery.UniqueId, infoArray[6] as OperationContext);

                    CQManager.Update(continuousQuery, infoArray[1] as string, infoArray[2] as string, (bool)infoArray[3], (bool)infoArray[4], (bool)infoArray[5], (QueryDataFilters)infoArray[7]);

                    return queryResultSet;
                }

                // First-time path: the result set is computed before the query is registered with
                // CQManager.
                QueryResultSet resultSet = _internalCache.SearchCQ(continuousQuery, infoArray[6] as OperationContext);
                CQManager.Register(continuousQuery, infoArray[1] as string, infoArray[2] as string, (bool)infoArray[3], (bool)infoArray[4], (bool)infoArray[5], (QueryDataFilters)infoArray[7]);

                return resultSet;
            }
            return null;
        }
    }
}
