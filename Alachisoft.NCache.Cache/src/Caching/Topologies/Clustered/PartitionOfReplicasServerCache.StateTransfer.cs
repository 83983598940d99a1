/*
 * Serves the state-transfer and cluster-maintenance side of a partition-of-replicas server node.
 * Command handlers apply replicated continuous-query registrations, tag lookups, counts and
 * presence announcements to the local store and the shared cluster statistics. StartStateTransfer
 * splits this node's buckets by permanent owner and hands them to a partitioned transfer task and
 * a replica transfer task. handleSignalEndOfStateTxfr and RestoreStorageCapacity tidy up once a
 * requesting node finishes. The rest routes index updates to the replica, folds node statistics
 * into cluster totals, and resolves key ownership for Count, GetTargetNodes and Contains, retrying
 * Contains when nodes fail or buckets move.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Caching.DataGrouping;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NGroups.Util;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase, ICacheEventsListener, Alachisoft.NCache.Cache.Caching.Topologies.Clustered.IReplicationHandler
    {
        #region	/                   --- Commands  ---           /

        /// <summary>
        /// Applies a replicated continuous-query registration from an object array: [0] the query,
        /// [1] and [2] strings, [3] to [5] flags, [6] the operation context, [7] the data filters.
        /// A query CQManager already knows only has its registration updated. A new query is
        /// registered with the local store first and then with the manager, so the store sees each
        /// query once. With no internal cache nothing happens, and the result is always null.
        /// </summary>
        private object handleRegisterCQ(object info)
        {
            if (_internalCache != null)
            {
                object[] datainfo = (object[])info;

                ContinuousQuery query = datainfo[0] as ContinuousQuery;

                if (CQManager.Exists(query))
                {
                    CQManager.Update(query, datainfo[1] as String, datainfo[2] as string, (bool)datainfo[3], (bool)datainfo[4], (bool)datainfo[5],
                       (QueryDataFilters)datainfo[7]);
                }
                else
                {
                    _internalCache.RegisterCQ(query, datainfo[6] as OperationContext);
                    CQManager.Register(query, datainfo[1] as String, datainfo[2] as string, (bool)datainfo[3], (bool)datainfo[4], (bool)datainfo[5],
                       (QueryDataFilters)datainfo[7]);
                }
            }
            return null;
        }

        /// <summary>
        /// Expects [0] the query id and [1], [2] the two strings CQManager.UnRegister takes; the
        /// local store drops the query only when the manager returns true.
        /// </summary>
        private object handleUnRegisterCQ(object info)
        {
            if (_internalCache != null)
            {
                object[] datainfo = (object[])info;

                String cQId = datainfo[0] as String;
                if (CQManager.UnRegister(cQId, datainfo[1] as string, datainfo[2] as string))
                {
                    _internalCache.UnRegisterCQ(cQId);
                }
            }
            return null;
        }

        /// <summary>
        /// Expects [0] the tag array, [1] the comparison type and [2] the operation context, and
        /// wraps the matching local keys in an ArrayList; returns null when there is no internal
        /// cache.
        /// </summary>
        private object handleGetKeysByTag(object info)
        {
            if (_internalCache != null)
            {
                object[] datainfo = (object[])info;

                return new ArrayList(_internalCache.GetTagKeys(datainfo[0] as string[], (TagComparisonType)datainfo[1], datainfo[2] as OperationContext));
            }
            return null;
        }
        #endregion


        /// <summary>
        /// Hands balancing to the clustered helper, passing both the whole cluster's coordinator
        /// and this sub-cluster's coordinator.
        /// </summary>
        public override void BalanceDataLoad()
        {
            Clustered_BalanceDataLoad(Cluster.Coordinator, CurrentSubCluster.Coordinator);
        }

        /// <summary>
        /// Starts pulling data for this node, either on join or for a data-load balance, as
        /// isBalanceDataLoad tells the tasks.
        /// </summary>
        protected override void StartStateTransfer(bool isBalanceDataLoad)
        {
            // During maintenance, if either task is already held for maintenance, a transfer is in
            // progress, so no second one is started.
            if (Cluster.MaintenanceInfo != null)
            {
                if ((_stateTransferTask != null && _stateTransferTask.AcquiredForMaintenance) ||
                    (_porStateTransferTask != null && _porStateTransferTask.AcquiredForMaintenance))
                    return;
            }

            // A coordinator that is the only member has no peer to pull from. It marks transfer
            // complete, moves its status from Initializing to Running, refreshes statistics and
            // moves the view latch from BalanceDataLoad to ViewInstallationCompleted.
            if (Cluster.IsCoordinator && Cluster.Members.Count == 1)
            {
                Cluster.MarkClusterStateTransferCompleted();

                _statusLatch.SetStatusBit(NodeStatus.Running, NodeStatus.Initializing);
                UpdateCacheStatistics();

                Cluster.ViewInstallationLatch.SetStatusBit(ClusterStatus.ViewInstallationCompleted, ClusterStatus.BalanceDataLoad);
                return;
            }
            if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PoRServer.StartStateTransfer()", "Requesting state transfer " + LocalAddress);

            // regular buckets 
            ArrayList tmpBucketsPrimary = DistributionMgr.GetBucketsList(this.Cluster.LocalAddress);

            // temp buckets of the permanent replica which will also be transferred 
            ArrayList primaryTempBuckets = new ArrayList();
            // Buckets permanently owned by otherReplica go to the replica task. All others go to
            // the partitioned task. If the distribution manager returns null, both lists stay
            // empty.
            ArrayList partitionTempBuckets = new ArrayList();

            if (tmpBucketsPrimary != null)
            {
                foreach (HashMapBucket bucket in tmpBucketsPrimary)
                {
                    if (bucket.PermanentAddress.Equals(otherReplica))
                    {
                        // permanent buckets.
                        primaryTempBuckets.Add(bucket.Clone());
                    }
                    else
                    {
                        // joint buckets of replica which are also not in partition yet.
                        partitionTempBuckets.Add(bucket.Clone());
                    }
                }
            }

            // A sub-group coordinator runs both transfers in order: first the partitioned one over
            // partitionTempBuckets, then the replica one over primaryTempBuckets. Each task is
            // created once, as its persistence variant when persistence is enabled, and reused by
            // later calls.
            if (_currGroup.IsCoordinator)
            {
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", " I'm current group coordinator. and my replica is " + (otherReplica == null ? " null." : otherReplica.ToString()));
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", "                  Total Buckets : " + (tmpBucketsPrimary != null ? tmpBucketsPrimary.Count.ToString() : "null"));
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", " Partitioned StateTrxfr Buckets : " + partitionTempBuckets.Count);
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", "         POR StateTrxfr Buckets : " + primaryTempBuckets.Count);

                if (_stateTransferTask == null)
                {
                    if (IsPersistenceEnabled)
                        _stateTransferTask = new StateTrxfrTaskForPersistence(this, Cluster.LocalAddress);
                    else
                        _stateTransferTask = new StateTransferTask(this, Cluster.LocalAddress);
                }

                // In maintenance mode the task gets the maintenance info, its timeout event is
                // wired to TimeoutPassed, and ReleaseMaintenanceResources is subscribed to the
                // cluster's release event.
                if (Cluster.MaintenanceInfo != null)
                {
                    _stateTransferTask.MaintenanceInfo = Cluster.MaintenanceInfo;
                    _stateTransferTask.TimeoutPassedEvent += TimeoutPassed;
                    Cluster.ReleaseMaintenanceResourcesEvent += ReleaseMaintenanceResources;
                }

                _stateTransferTask.IsBalanceDataLoad = isBalanceDataLoad;
                _stateTransferTask.DoStateTransfer(partitionTempBuckets, false);

                if (_porStateTransferTask == null)
                {
                    if (IsPersistenceEnabled)
                        _porStateTransferTask = new StateTrxfrReplicaTaskForPersistence(this, DistributionMgr, Cluster.LocalAddress);
                    else
                        _porStateTransferTask = new StateTrxfrForReplicaTask(this, DistributionMgr, Cluster.LocalAddress);
                }

                if (Cluster.MaintenanceInfo != null)
                {
                    _porStateTransferTask.MaintenanceInfo = Cluster.MaintenanceInfo;
                    _porStateTransferTask.TimeoutPassedEvent += TimeoutPassed;
                    Cluster.ReleaseMaintenanceResourcesEvent += ReleaseMaintenanceResources;
                }
                DoWrite("PartitionedOfReplicaCache.StartStateTransfer", "", new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));

                _porStateTransferTask.IsBalanceDataLoad = isBalanceDataLoad;
                _porStateTransferTask.DoStateTransfer(primaryTempBuckets, false);
            }
            else
            {
                // A node that is not the group coordinator runs only the replica transfer, over
                // its full bucket list read fresh from the distribution manager rather than the
                // split lists.
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", " I'm not current group coordinator.");
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", "                  Total Buckets : " + (tmpBucketsPrimary != null ? tmpBucketsPrimary.Count.ToString() : "null"));
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", " Partitioned StateTrxfr Buckets : " + partitionTempBuckets.Count);
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PartitionedMirror.StartStateTxfr", "         POR StateTrxfr Buckets : " + primaryTempBuckets.Count);

                // flag is true only when the replica task was created in this call, and it is
                // passed as DoStateTransfer's second argument; the coordinator branch always
                // passes false.
                bool flag = false;
                if (_porStateTransferTask == null)
                {
                    if (IsPersistenceEnabled)
                        _porStateTransferTask = new StateTrxfrReplicaTaskForPersistence(this, DistributionMgr, Cluster.LocalAddress);
                    else
                        _porStateTransferTask = new StateTrxfrForReplicaTask(this, DistributionMgr, Cluster.LocalAddress);
                    flag = true;
                }
                if (Cluster.MaintenanceInfo != null)
                {
                    _porStateTransferTask.MaintenanceInfo = Cluster.MaintenanceInfo;
                    _porStateTransferTask.TimeoutPassedEvent += TimeoutPassed;
                    Cluster.ReleaseMaintenanceResourcesEvent += ReleaseMaintenanceResources;
                }
                DoWrite("PartitionedOfReplicaCache.StartStateTransfer", "", new OperationContext(OperationContextFieldName.OperationType, OperationContextOperationType.CacheOperation));

                _porStateTransferTask.IsBalanceDataLoad = isBalanceDataLoad;
                _porStateTransferTask.DoStateTransfer(DistributionMgr.GetBucketsList(this.Cluster.LocalAddress), flag);
            }
        }

        /// <summary>
        /// Runs from a task's timeout event. It leaves maintenance, announces the exit, then pushes
        /// the owner hash map, the client-mapped servers (computed from a clone of _groupCoords)
        /// and the server mapping to clients. The two calls differ only in the fifth argument,
        /// which follows _notifyHashmapChange.
        /// </summary>
        internal void TimeoutPassed()
        {
            Context.NCacheLog.CriticalInfo("PORServerCache.TimeoutPassed", "Exiting MaintenaceMode due to timeout interval.");
            //if time out passed exit maintenance mode for this node only
            Cluster.ExitMaintenance();
            NotifyExitMaintenaceMode();

            //if any other node acquired Maintenace mode hashmap won't change.
            if (_notifyHashmapChange)
            {
                NotifyHashmapChanged(Cluster.LastViewID, DistributionMgr.GetOwnerHashMapTable(Cluster.Renderers, Cluster.MaintenanceInfo != null), GetClientMappedServers(_groupCoords.Clone() as ArrayList), true, true, true, Cluster.ServerMapping);
            }
            else
            {

                NotifyHashmapChanged(Cluster.LastViewID, DistributionMgr.GetOwnerHashMapTable(Cluster.Renderers, Cluster.MaintenanceInfo != null), GetClientMappedServers(_groupCoords.Clone() as ArrayList), true, false, true, Cluster.ServerMapping);
            }
        }

        /// <summary>
        /// Starts operation logging in the internal cache for each bucket id. Entries must be boxed
        /// ints because of the cast, and an empty list does nothing.
        /// </summary>
        internal override void StartLogging(ArrayList bucketIds)
        {
            for (int i = 0; i < bucketIds.Count; i++)
            {
                _internalCache.StartLogging((int)bucketIds[i]);
            }
        }

        /// <summary>
        /// Gives back the storage limit after a transfer, but only when no remaining corresponder
        /// serves a sub-coordinator and an original size was recorded (-1 means none). If the cache
        /// already holds more than the original, the limit becomes the current size so it never
        /// falls below the data present. For example, with an original of 100 and a size of 120,
        /// MaxSize becomes 120. Errors while setting it are ignored.
        /// </summary>
        private void RestoreStorageCapacity()
        {
            bool bufferLow = false;

            foreach (Address bufferLowdNode in _corresponders.Keys)
            {
                if (Cluster.SubCoordinators.Contains(bufferLowdNode))
                {
                    bufferLow = true;
                    break;
                }
            }
            if (!bufferLow && _originalSize != -1)
            {
                try
                {
                    if (InternalCache.Size > _originalSize)
                        InternalCache.MaxSize = InternalCache.Size;
                    else
                        InternalCache.MaxSize = _originalSize;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Handles a node's end-of-transfer signal. Its corresponder is disposed and removed, and a
        /// node with no corresponder is ignored. Then a coordinator not started as a mirror
        /// restores capacity, and a node responsible for persistence starts its loading job if one
        /// exists.
        /// </summary>
        private void handleSignalEndOfStateTxfr(Address requestingNode)
        {
            if (_corresponders != null)
            {
                StateTxfrCorresponder corr = _corresponders[requestingNode] as StateTxfrCorresponder;
                if (corr != null)
                {
                    corr.Dispose();
                    _corresponders.Remove(requestingNode);

                    if (Cluster.IsCoordinator && !IsStartedAsMirror)
                    {
                        RestoreStorageCapacity();
                    }

                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("SignalEndOfStateTxfr", " going to initiate loading " + (_loadingJob == null));
                    if (IsResponsibleForDataPersistence)
                    {
                        if (_loadingJob != null)
                        {
                            _loadingJob.LoadData();
                        }
                        if (NCacheLog.IsInfoEnabled) InternalCache?.LogLoadingStatusOfBuckets();
                    }
                    if (Context.NCacheLog.IsInfoEnabled)
                        Context.NCacheLog.Info("PartitionedOfReplicaCache.handleSignalEndOfTxfr", requestingNode.ToString() + " corresponder removed");
                }
            }
        }

        /// <summary>
        /// Passes a module's end-of-transfer signal, with info read as a string, to the cache root.
        /// </summary>
        private void handleSignalEndOfModuleStateTxfr(object info, Address requestingNode)
        {
            _context.CacheRoot.SignalEndOfModuleStateTxfr(info as string, requestingNode);
        }

        /// <summary>
        /// Runs only on a node that is not its sub-cluster coordinator. It passes the ids of
        /// buckets the distribution manager reports as owned by this node to the local store's
        /// RemoveExtraBuckets, and also to the persistence store when persistence is enabled.
        /// </summary>
        public void RemoveExtraBuckets()
        {
            if (!CurrentSubCluster.IsCoordinator)
            {
                List<int> buckets = DistributionMgr.GetBucketIdOwnedbyMe();
                InternalCache.RemoveExtraBuckets(buckets);

                if (IsPersistenceEnabled)
                {
                    _context?.DataPersistenceStore?.RemoveExtraBuckets(buckets);
                }
            }

        }

        /// <summary>
        /// Asks every server for its node info through a PresenceAnnouncement multicast. Each
        /// response that carries a NodeInfo is merged as if the sender had announced it. Errors are
        /// logged, not thrown, and the method always returns false.
        /// </summary>
        internal override bool DetermineClusterStatus()
        {
            try
            {
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PorServer.DetermineClusterStatus", "going to determine cluster status");
                Function func = new Function((byte)OpCodes.PresenceAnnouncement, null);
                RspList rsps = Cluster.Multicast(Cluster.Servers, func, 2, false);

                for (int i = 0; i < rsps.size(); i++)
                {
                    Rsp rsp = (Rsp)rsps.elementAt(i);
                    NodeInfo info = rsp.Value as NodeInfo;
                    if (info != null)
                        handlePresenceAnnouncement(rsp.Sender, info);
                }
            }
            catch (System.NullReferenceException e)
            {
                Context.NCacheLog.Error("PoRServer.DetermineClusterStatus()", e.ToString());
            }
            catch (Exception e)
            {
                Context.NCacheLog.Error("PoRServer.DetermineClusterStatus()", e.ToString());
            }
            finally
            {
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PorServer.DetermineClusterStatus", "determining cluster status completed");
            }

            return false;
        }

        /// <summary>
        /// Merges a node's announced NodeInfo into the stored entry for the sender while holding
        /// Servers.SyncRoot. Statistics, clients, guid, replication counter, affinity and status
        /// are copied. Data-group maps are also built: ClusterDataAffinity lists every group, and
        /// PartitionsHavingDatagroup maps group to subgroup name to sender list. For example,
        /// sender A in subgroup p1 with group g gives PartitionsHavingDatagroup[g][p1] = [A].
        /// Always returns null.
        /// </summary>
        private object handlePresenceAnnouncement(Address sender, object obj)
        {
            NodeInfo culpritNode = null;
            NodeInfo existingNode = null;

            lock (Servers.SyncRoot)
            {
                culpritNode = obj as NodeInfo;
                existingNode = _stats.GetNode(sender);
                if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PorServer.handlePresenceAnnouncement", "received stats from " + sender);

                // An announcement that fails the sequencing check against the stored node is
                // dropped before any field changes and before statistics are refreshed.
                if (!IsReplicationSequenced(existingNode, culpritNode))
                    return null;

                if (culpritNode != null && existingNode != null)
                {
                    existingNode.Statistics = culpritNode.Statistics;
                    existingNode.ConnectedClients = culpritNode.ConnectedClients;
                    existingNode.NodeGuid = culpritNode.NodeGuid;
                    existingNode.StatsReplicationCounter = culpritNode.StatsReplicationCounter;

                    existingNode.DataAffinity = culpritNode.DataAffinity;
                    existingNode.CacheNodeStatus = culpritNode.CacheNodeStatus;
                    if (culpritNode.DataAffinity != null)
                    {
                        if (culpritNode.DataAffinity.Groups != null)
                        {
                            IEnumerator ie = culpritNode.DataAffinity.Groups.GetEnumerator();
                            while (ie.MoveNext())
                            {
                                if (!_stats.ClusterDataAffinity.Contains(ie.Current))
                                    _stats.ClusterDataAffinity.Add(ie.Current);

                                if (culpritNode.SubgroupName != null)
                                {
                                    // update the sub-information
                                    if (_stats.PartitionsHavingDatagroup.Contains(ie.Current))
                                    {
                                        // partition already present
                                        Hashtable partPair = (Hashtable)_stats.PartitionsHavingDatagroup[ie.Current];
                                        // A group entry stored as null is left unchanged, so the
                                        // sender is not recorded under it.
                                        if (partPair != null)
                                        {
                                            if (partPair.Contains(culpritNode.SubgroupName))
                                            {
                                                ArrayList address = (ArrayList)partPair[culpritNode.SubgroupName];
                                                // The sender is added once per group and subgroup,
                                                // even when it announces repeatedly.
                                                if (!address.Contains(sender))
                                                    address.Add(sender);
                                            }
                                            else
                                            {
                                                ArrayList address = new ArrayList();
                                                address.Add(sender);
                                                partPair[culpritNode.SubgroupName] = address;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // inf hash against the partition is not present
                                        ArrayList address = new ArrayList();
                                        address.Add(sender);

                                        Hashtable partPair = new Hashtable();
                                        partPair[culpritNode.SubgroupName] = address;

                                        _stats.PartitionsHavingDatagroup[ie.Current] = partPair;
                                    }
                                }
                            }
                            // Only the first announcement from a subgroup sets its group list;
                            // later ones do not replace it.
                            if (culpritNode.SubgroupName != null && !_stats.DatagroupsAtPartition.Contains(culpritNode.SubgroupName))
                                _stats.DatagroupsAtPartition[culpritNode.SubgroupName] = culpritNode.DataAffinity.Groups;
                        }
                    }
                }
            }

            // Bucket statistics and client counts are updated after the lock is released, and only
            // when both the announced and the stored node exist.
            if ((culpritNode != null) && (existingNode != null))
            {
                DistributionMgr.UpdateBucketStats(culpritNode.Statistics?.LocalBuckets, culpritNode.Address);
                _context.CacheRoot.UpdateModuleBucketsStats(culpritNode);
                // Client counts are tracked only for nodes that are not in-process.
                if (!existingNode.IsInproc)
                    UpdateClientsCount(sender, existingNode.ConnectedClients.Count);
            }
            UpdateCacheStatistics(false);
            return null;
        }

        /// <summary>
        /// On the sub-cluster coordinator with a replica present, removes a key from the async
        /// replicator's pending index updates. A null key is ignored, and any error is swallowed.
        /// </summary>
        protected virtual void DequeueIndexUpdateOperation(object key)
        {
            if (key != null && (CurrentSubCluster.IsCoordinator && otherReplica != null))
            {
                try
                {
                    if (asyncReplicator != null)
                        asyncReplicator.RemoveUpdateIndexKey(key);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reports the async replicator's pending queue length, or 0 when there is no replicator.
        /// </summary>
        protected virtual long MirrorQueueCount
        {
            get
            {
                long size = 0;
                if (asyncReplicator != null)
                    size = asyncReplicator.QueueCount;
                return size;
            }
        }

        /// <summary>
        /// Under the same coordinator-with-replica condition, queues the key on the async
        /// replicator for index replication; errors are swallowed.
        /// </summary>
        protected override void UpdateIndices(object key, bool async, OperationContext operationContext)
        {
            if ((CurrentSubCluster.IsCoordinator && otherReplica != null))
            {
                try
                {
                    if (asyncReplicator != null)
                        asyncReplicator.AddUpdateIndexKey(key);
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Forwards index updates to otherReplica as an UpdateAsyncIndex message with high
        /// priority, but only for keys whose target node is this node. key is either one string or
        /// an object array of strings. An array is batched into one message, and nothing is sent
        /// when no key is local or there is no replica. For example, keys {a, b, c} where only b
        /// maps here send {b}.
        /// </summary>
        public override void UpdateIndices(object key, OperationContext operationContext)
        {
            try
            {
                if (key is object[])
                {
                    object[] keys = key as object[];
                    ArrayList indexKeys = new ArrayList();
                    Address node = null;
                    // Elements are cast to string, so a non-string element throws; the outer
                    // handler catches it and logs it.
                    foreach (string item in keys)
                    {
                        node = GetTargetNode(item, null);
                        if (node != null && node.Equals(Cluster.LocalAddress))
                        {
                            indexKeys.Add(item);
                        }
                    }
                    try
                    {
                        if (indexKeys.Count > 0 && otherReplica != null)
                        {
                            object[] reqArgs = new object[2];
                            reqArgs[0] = indexKeys.ToArray();
                            reqArgs[1] = operationContext;
                            Function func = new Function((byte)OpCodes.UpdateAsyncIndex, reqArgs);
                            Cluster.SendMessage(otherReplica, func, 2, false, Alachisoft.NCache.Common.Enum.Priority.High);

                        }
                    }
                    catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
                    {
                    }
                    catch (Exception e)
                    {
                        Context.NCacheLog.Error("PORServerCache.UpdateIndices()", e.ToString());
                    }
                }
                else
                {
                    Address node = GetTargetNode((string)key, null);
                    if (node != null && node.Equals(Cluster.LocalAddress) && otherReplica != null)
                    {
                        object[] reqArgs = new object[2];
                        reqArgs[0] = key;
                        reqArgs[1] = operationContext;
                        Function func = new Function((byte)OpCodes.UpdateAsyncIndex, reqArgs);
                        Cluster.SendMessage(otherReplica, func, 2, false, Alachisoft.NCache.Common.Enum.Priority.High);
                    }
                }
            }
            catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
            {
            }
            catch (Exception e)
            {
                Context.NCacheLog.Error("PORServerCache.UpdateIndices()", e.ToString());
            }
        }

        /// <summary>
        /// Returns a copy of the cluster statistics whose MaxSize is the sum of MaxSize over nodes
        /// not started as mirrors, and nodes without statistics are skipped. For example, two
        /// active nodes of 1 GB each plus their mirrors give 2 GB.
        /// </summary>
        public override CacheStatistics Statistics
        {
            get
            {
                long size = 0;
                CacheStatistics _tmpStats = _stats.Clone() as CacheStatistics;
                foreach (NodeInfo nInfo in _stats.Nodes)
                {
                    if (nInfo.Statistics != null && !nInfo.IsStartedAsMirror)
                    {
                        size += nInfo.Statistics.MaxSize;
                    }
                }
                _tmpStats.MaxSize = size;
                return _tmpStats;
            }
        }

        /// <summary>
        /// The parameterless refresh always includes bucket statistics.
        /// </summary>
        protected override void UpdateCacheStatistics()
        {
            UpdateCacheStatistics(true);
        }

        /// <summary>
        /// Releases the async replicator from maintenance only when it is held for maintenance, the
        /// distribution manager reports this as the previous node, and neither transfer task is
        /// running.
        /// </summary>
        internal override void StartReplicationAfterMaintenance()
        {

            if (asyncReplicator != null && asyncReplicator.AcquiredForMaintenance && DistributionMgr.IsPreviousNode()
                && !_porStateTransferTask.IsRunning && !_stateTransferTask.IsRunning)
            {
                asyncReplicator.MaintenanceInfo = null;

            }

        }


        /// <summary>
        /// Refreshes base and module statistics. When asked, it also pushes the local node's bucket
        /// statistics to the distribution manager and modules. Presence announcements pass false
        /// because they already pushed the sender's bucket statistics.
        /// </summary>
        protected void UpdateCacheStatistics(bool updateBucketStats)
        {
            base.UpdateCacheStatistics();
            _context.CacheRoot.UpdateModuleStatistics();
            if (updateBucketStats)
            {
                if (_stats.LocalNode != null)
                {
                    DistributionMgr.UpdateBucketStats(_stats.LocalNode.Statistics?.LocalBuckets, _stats.LocalNode.Address);
                    _context.CacheRoot.UpdateModuleBucketsStats(_stats.LocalNode);
                }
            }
        }

        public override CacheStatistics CombineClusterStatistics(ClusterCacheStatistics s)
        {
            return ClusterHelper.CombinePartitionReplicasStatistics(s);
        }

        /// <summary>
        /// After recording the client and publishing statistics, blocks until the node status is
        /// Initializing or Running, so the caller returns only once the node has reached one of
        /// those states.
        /// </summary>
        public override void ClientConnected(string client, bool isInproc, ClientInfo clientInfo)
        {
            base.ClientConnected(client, isInproc, clientInfo);
            if (_context.ConnectedClients != null)
            {
                UpdateClientStatus(client, true, clientInfo);
            }
            PublishStats(false);
            _statusLatch.WaitForAny(NodeStatus.Initializing | NodeStatus.Running);
        }

        /// <summary>
        /// Unlike ClientConnected, this publishes statistics without waiting on the node status.
        /// </summary>
        public override void ClientDisconnected(string client, bool isInproc)
        {
            base.ClientDisconnected(client, isInproc);
            if (_context.ConnectedClients != null)
            {
                UpdateClientStatus(client, false, null);
            }

            PublishStats(false);
        }

        /// <summary>
        /// Chooses which nodes to count. During state transfer it asks the transfer destinations,
        /// under maintenance only the active sub-coordinators, and otherwise all sub-coordinators.
        /// It throws when there is no internal cache.
        /// </summary>
        public override long Count
        {
            get
            {
                if (_internalCache == null) throw new InvalidOperationException();

                long count = 0;

                if (IsInStateTransfer())
                {
                    ArrayList recipients;
                    recipients = GetDestInStateTransfer();
                    //now get all items
                    count = Clustered_Count(recipients);
                }
                else if (IsClusterUnderMaintenance())
                {
                    count = Clustered_Count(GetActiveServers(SubCoordinators));
                }
                else
                {
                    //now get all items
                    count = Clustered_Count(SubCoordinators);
                }
                return count;
            }
        }

        /// <summary>
        /// Returns the local count. On failure it rethrows when _clusteredExceptions is set, and
        /// otherwise returns 0.
        /// </summary>
        private object handleCount()
        {
            try
            {
                return Local_Count();
            }
            catch (Exception)
            {
                if (_clusteredExceptions) throw;
            }
            return 0;
        }

        /// <summary>
        /// Groups keys by owning node. Each element of keys is either an object array of string
        /// keys or a single string key. The result maps each node to a Hashtable used as a set of
        /// its keys, with null values. Keys with no target node are dropped. For example, ["a",
        /// ["b", "c"]] with a and c on N1 and b on N2 gives {N1: {a, c}, N2: {b}}.
        /// </summary>
        public IDictionary GetTargetNodes(ClusteredArrayList keys, string group)
        {
            Hashtable result = new Hashtable();
            Address targetNode = null;
            if (keys != null)
            {
                foreach (object dKeys in keys)
                {
                    object[] Keys = dKeys as object[];
                    if (Keys != null)
                    {
                        for (int i = 0; i < Keys.Length; i++)
                        {
                            string key = (string)Keys[i];
                            targetNode = GetTargetNode(key, group);
                            if (targetNode != null)
                            {
                                if (result.Contains(targetNode))
                                {
                                    ((Hashtable)result[targetNode])[key] = null;
                                }
                                else
                                {
                                    Hashtable subKeys = new Hashtable();
                                    subKeys[key] = null;
                                    result[targetNode] = subKeys;
                                }
                            }
                        }
                    }
                    else
                    {
                        targetNode = GetTargetNode((string)dKeys, group);
                        if (targetNode != null)
                        {
                            if (result.Contains(targetNode))
                            {
                                ((Hashtable)result[targetNode])[dKeys] = null;
                            }
                            else
                            {
                                Hashtable subKeys = new Hashtable();
                                subKeys[dKeys] = null;
                                result[targetNode] = subKeys;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up the key's owner and checks it locally or remotely, looping until a lookup
        /// completes; an unresolved owner yields false.
        /// </summary>
        public override bool Contains(object key, string group, OperationContext operationContext)
        {
            bool retVal = false;
            bool retry = false;
            Address dest = null;

            while (true)
            {
                try
                {
                    if (_internalCache == null)
                    {
                        throw new System.InvalidOperationException();
                    }

                    // Reset on each attempt, so a failed attempt cannot leak a stale result.
                    retVal = false;
                    dest = GetTargetNode(key as string, group);
                    if (dest != null)
                    {
                        if (dest.Equals(Cluster.LocalAddress))
                        {
                            retVal = Local_Contains(key, operationContext);
                        }
                        else
                        {
                            // A remote node reports presence by returning a non-null response.
                            retVal = Clustered_Contains(dest, key, operationContext) != null;
                        }
                    }
                }
                catch (SuspectedException)
                {
                    // When the owner is suspected of failing, waits _serverFailureWaitTime and
                    // retries, marking that a retry happened.
                    System.Threading.Thread.Sleep(_serverFailureWaitTime);
                    retry = true;
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PORServerCache.Contains", dest + " left while addition");
                    continue;
                }
                catch (Alachisoft.NCache.Runtime.Exceptions.TimeoutException te)
                {
                    if (Context.NCacheLog.IsInfoEnabled) Context.NCacheLog.Info("PORServerCache.Contains", dest + " operation timed out");
                    // A timeout gets one more attempt only right after a suspected-node retry.
                    // Otherwise it is wrapped in a GeneralFailureException and thrown.
                    if (retry)
                    {
                        retry = false;
                        continue;
                    }
                    else
                    {
                        throw new Alachisoft.NCache.Runtime.Exceptions.GeneralFailureException(te.Message, te);
                    }
                }
                catch (Alachisoft.NCache.Caching.Exceptions.StateTransferException)
                {
                    // While the key's bucket is moving, waits on the distribution manager for that
                    // key and group, then resolves the owner again.
                    DistributionMgr.Wait(key, group);
                    continue;
                }
                return retVal;
            }
        }
    }
}
