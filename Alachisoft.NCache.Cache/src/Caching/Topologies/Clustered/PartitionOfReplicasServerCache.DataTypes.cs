/*
 * Routes and counts topic messages across a partition-of-replicas cluster, wraps each local
 * data-type mutation with a replication call, and reports or forwards work to the replica (mirror)
 * cache hosted on this node. Message ids are grouped by owning node and topic. Counts are gathered
 * from a node set that depends on whether the cluster is in state transfer or maintenance.
 * Write-behind and persistence work runs only on the sub-cluster coordinator. Helper classes are a
 * timer task that announces presence, a timer task that refreshes statistics, an async poll task,
 * and a call balancer that picks a running server, preferring one on the local host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.DatasourceProviders;
using Alachisoft.NCache.Caching.DataTypes.Responses;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered.Operations;
using Alachisoft.NCache.Common.Collections.Operations;
using Alachisoft.NCache.Common.Collections.Operations.DictionaryOperations;
using Alachisoft.NCache.Common.Collections.Operations.HashSetOperations;
using Alachisoft.NCache.Common.Collections.Operations.ListOperations;
using Alachisoft.NCache.Common.Collections.Operations.QueueOperations;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.DataPersistence.StorageLogicUnit.PersistenceQueueSync;
using Alachisoft.NGroups.Blocks;

namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    internal partial class PartitionOfReplicasServerCache : PartitionOfReplicasCacheBase,
        Alachisoft.NCache.Cache.Caching.Topologies.Clustered.IReplicationHandler, ICacheEventsListener
    {
        #region ------------------- Message ------------------------

        /// <summary>
        /// Builds a node -&gt; topic -&gt; message-id map by resolving the owner of each message id
        /// on its own. For example, topic "t1" with ids m1 and m2, where m1 belongs to node A and
        /// m2 to node B, gives A:{t1:[m1]} and B:{t1:[m2]}. Ids whose owner resolves to null are
        /// dropped, and a null input returns an empty map.
        /// </summary>
        private HashVector<Address, HashVector<string, IList<string>>> GetTargetNodes(
            IDictionary<string, IList<string>> topicWiseMessagesIds)
        {
            HashVector<Address, HashVector<string, IList<string>>> nodeWiseTopicMessageIdDictionary =
                new HashVector<Address, HashVector<string, IList<string>>>();
            if (topicWiseMessagesIds != null)
            {
                foreach (KeyValuePair<string, IList<string>> topicWiseMessagesIdsEntry in topicWiseMessagesIds)
                {
                    foreach (string messageId in topicWiseMessagesIdsEntry.Value)
                    {
                        Address targetNode = this.GetTargetNode(messageId, "");
                        if (targetNode != null)
                        {
                            HashVector<string, IList<string>> topicWiseMessageIdDictionary;
                            // Both branches add the id through Populate; the only difference is
                            // that a node seen for the first time needs a new inner map, which is
                            // registered after it is filled.
                            if (nodeWiseTopicMessageIdDictionary.ContainsKey(targetNode))
                            {
                                topicWiseMessageIdDictionary = nodeWiseTopicMessageIdDictionary[targetNode];
                                Populate(topicWiseMessageIdDictionary, topicWiseMessagesIdsEntry.Key, messageId);
                            }
                            else
                            {
                                topicWiseMessageIdDictionary = new HashVector<string, IList<string>>();
                                Populate(topicWiseMessageIdDictionary, topicWiseMessagesIdsEntry.Key, messageId);
                                nodeWiseTopicMessageIdDictionary[targetNode] = topicWiseMessageIdDictionary;
                            }
                        }
                    }
                }
            }

            return nodeWiseTopicMessageIdDictionary;
        }

        /// <summary>
        ///     Populates given topic-wise dictionary with passed parameters
        /// </summary>
        /// <param name="topicWiseMessageDic">Topic-wise dictionary</param>
        /// <param name="topicName">Name of topic</param>
        /// <param name="messageId">ID of Message</param>
        private void Populate(HashVector<string, IList<string>> topicWiseMessageDic, string topicName,
            string messageId)
        {
            // Appends to the topic's existing list without checking for duplicates, so an id
            // passed twice for the same topic appears twice.
            if (topicWiseMessageDic.ContainsKey(topicName))
            {
                IList<string> messagIds = topicWiseMessageDic[topicName];
                messagIds.Add(messageId);
            }
            else
            {
                IList<string> messagIds = new List<string>();
                messagIds.Add(messageId);
                topicWiseMessageDic.Add(topicName, messagIds);
            }
        }

        /// <summary>
        ///     Handles Store Message Operation from Local Client
        /// </summary>
        /// <param name="operation"></param>
        protected void HandleStoreMessage(StoreMessageOperation operation, Address src)
        {
            // A node started as a mirror only stores a message whose bucket is permanently owned
            // by its sub-cluster coordinator; other messages are dropped silently with no error.
            // The check is skipped when the coordinator or the message id is null.
            if (CurrentSubCluster.Coordinator != null && operation.Message.MessageId != null && IsStartedAsMirror)
            {
                int hash = DistributionMgr.GetBucketId(operation.Message.MessageId);
                if (!DistributionMgr.VerifyPermanentOwnership(hash, CurrentSubCluster.Coordinator))
                    return;
            }
            base.HandleStoreMessage(operation);
        }

        /// <summary>
        ///     Handles Store Message Operation from Peer Node
        /// </summary>
        /// <param name="operation"></param>
        protected void HandleStoreMessage(StoreMessageBulkOperation operation, Address src)
        {
            // Unlike the single-message overload, the bulk form is passed straight to the base
            // handler without a bucket-ownership check.
            base.HandleStoreMessage(operation);
        }
        #endregion

        public void OnOperationModeChanged(OperationMode mode)
        {
        }

        #region	/                 --- CollectionCounts ---           /

        /// <summary>
        /// Handler for a cluster message-count request. The payload must be an object array with
        /// the prefixed topic name at index 0. A null payload returns 0, and so does any exception,
        /// unless _clusteredExceptions is set, in which case the exception is rethrown.
        /// </summary>
        private object handleMessageCount(object info)
        {
            if (info != null)
            {
                try
                {
                    //Params list={Topicname with prefix}
                    string internalTopicName = ((object[])info)[0] as string;
                    return Local_MessageCount(internalTopicName);
                }
                catch (Exception e)
                {
                    if (_clusteredExceptions)
                        throw;
                }
            }

            return 0;
        }

        /// <summary>
        /// The set of nodes asked for counts depends on cluster state: the state-transfer
        /// destinations during a transfer, only the active sub-coordinators during maintenance, and
        /// otherwise every sub-coordinator. It throws if the local internal cache has not been
        /// created.
        /// </summary>
        public override long GetMessageCount(string topicName)
        {
            if (_internalCache == null)
            {
                throw new InvalidOperationException();
            }

            long count = 0;

            if (IsInStateTransfer())
            {
                count = Clustered_MessageCount(GetDestInStateTransfer(), topicName);
            }
            else if (IsClusterUnderMaintenance())
            {
                count = Clustered_MessageCount(GetActiveServers(SubCoordinators), topicName);
            }
            else
            {
                count = Clustered_MessageCount(SubCoordinators, topicName);
            }
            return count;
        }


        #endregion

        /// <summary>
        /// Logs this node's write-behind queue first, then the replica's queue when a mirror cache
        /// is hosted here.
        /// </summary>
        public override void LogBackingSource()
        {
            _context.DsMgr._writeBehindAsyncProcess.GetCacheLogs();

            if (_mirrorCache != null)
            {
                _mirrorCache.LogBackingSource();
            }
        }

        /// <summary>
        /// Replica counters come from the mirror cache's performance statistics; a node without a
        /// mirror reports 0.
        /// </summary>
        public override double GetReplicaCounters(string counterName)
        {
            if (_mirrorCache != null)
                return _mirrorCache.Context.PerfStatsColl.GetCounterValue(counterName);
            return 0;
        }

        public override double GetPersistenceReplicaCounters(string counterName)
        {
            if (_mirrorCache != null)
                return _mirrorCache.Context.DataPersistenceStore.PersistenceStatsCounter.GetCounterValue(counterName);
            return 0;
        }

        /// <summary>
        /// Every node queues the data-type write-behind task, but only the sub-cluster coordinator
        /// marks it ready to run; other nodes queue it as Failed. The failed-task key joins the
        /// local address and a fresh sequence number, such as "addr:17", so that each call gets a
        /// distinct key.
        /// </summary>
        internal override void WriteBehindForDataTypes(DSWriteToDataTypeOperation[] dsOperations,
            OperationContext context)
        {
            WriteBehindAsyncProcessor.TaskState state = WriteBehindAsyncProcessor.TaskState.ReadyForExecution;

            //Dependent keys of executed tasks need to be unique, of failed tasks need to be separate
            String failedTaskDependentKey = this.Cluster.LocalAddress.ToString() + ":" + NextSequence();

            if (!CurrentSubCluster.IsCoordinator)
            {
                state = WriteBehindAsyncProcessor.TaskState.Failed;
            }

            AddWriteBehindTaskForDataTypes(Cluster.LocalAddress, dsOperations, failedTaskDependentKey, state, context);
        }

        /// <summary>
        /// Each data-type override below follows one pattern: it runs the base local operation,
        /// then calls Replicate before returning the base response unchanged. If the base operation
        /// throws, Replicate is not reached.
        /// </summary>
        protected override CollectionResponseBase LocalListAddWithoutIndex(
            ListAddWithoutIndexOperation operation, OperationContext context)
        {
            var response = base.LocalListAddWithoutIndex(operation, context);



            Replicate();

            return response;
        }

        /// <summary>
        /// Same pattern for a list insert relative to a pivot element: the replicate step follows
        /// the local change.
        /// </summary>
        protected override CollectionResponse<bool> LocalListAddWithPivot(ListAddWithPivotOperation operation,
            OperationContext context)
        {
            CollectionResponse<bool> response = base.LocalListAddWithPivot(operation, context);

            Replicate();

            return response;
        }

        protected override CollectionResponse<int> LocalListRemoveWithoutIndex(
            ListRemoveWithoutIndexOperation operation, OperationContext context)
        {
            CollectionResponse<int> response = base.LocalListRemoveWithoutIndex(operation, context);

            Replicate();

            return response;
        }

        protected override CollectionResponseBase LocalListRemoveWithIndex(ListRemoveWithIndexOperation operation,
            OperationContext context)
        {
            var response = base.LocalListRemoveWithIndex(operation, context);



            Replicate();

            return response;
        }

        /// <summary>
        /// Index-based insert; the InsertCollectionResponse from the base is returned as is after
        /// replication.
        /// </summary>
        protected override InsertCollectionResponse LocalListInsertWithIndex(ListInsertWithIndexOperation operation,
            OperationContext context)
        {
            var response = base.LocalListInsertWithIndex(operation, context);

            Replicate();

            return response;
        }

        /// <summary>
        /// Dictionary add and remove, together with the queue, hash-set and counter overrides that
        /// follow, use the same run-then-Replicate order.
        /// </summary>
        protected override InsertDictionaryResponse LocalDictionaryAdd(DictionaryAddOperation operation,
            OperationContext context)
        {
            var response = base.LocalDictionaryAdd(operation, context);



            Replicate();

            return response;
        }

        protected override DictionaryResponse<int> LocalDictionaryRemove(DictionaryRemoveOperation operation,
            OperationContext context)
        {
            var response = base.LocalDictionaryRemove(operation, context);



            Replicate();

            return response;
        }

        protected override CollectionResponse<bool> LocalQueueEnqueue(QueueEnqueueOperation operation,
            OperationContext context)
        {
            var response = base.LocalQueueEnqueue(operation, context);



            Replicate();

            return response;
        }

        /// <summary>
        /// A dequeue changes the queue, so it is replicated like the writes, even though it also
        /// returns data.
        /// </summary>
        protected override CollectionResponseBase LocalQueueDequeue(QueueDequeueOperation operation,
            OperationContext context)
        {
            var response = base.LocalQueueDequeue(operation, context);

            Replicate();
            
            return response;
        }

        protected override InsertCollectionResponse LocalHashSetAdd(HashSetAddOperation operation,
           OperationContext context)
        {
            var response = base.LocalHashSetAdd(operation, context);

            Replicate();

            return response;
        }

        protected override CollectionResponse<int> LocalHashSetRemove(HashSetRemoveOperation operation,
          OperationContext context)
        {
            var response = base.LocalHashSetRemove(operation, context);

            Replicate();

            return response;
        }

        /// <summary>
        /// Counter operations are replicated through the same path as the collection types.
        /// </summary>
        protected override CounterResponse LocalCounterOperations(Common.DataTypes.Counter.Operations.CounterOperation operation, OperationContext context)
        {
            var response = base.LocalCounterOperations(operation, context);

            Replicate();

            return response;
        }
        /// <summary>
        /// Clearing a collection is replicated after the local clear, so the replica empties the
        /// collection as well.
        /// </summary>
        protected override CollectionResponseBase LocalClearCollection(CollectionOperation operation, OperationContext context)
        {
            var response = base.LocalClearCollection(operation, context);

            Replicate();

            return response;
        }



        /// <summary>
        /// Queue synchronization belongs only to the sub-cluster coordinator; it is false while no
        /// sub-cluster is set.
        /// </summary>
        public override bool IsResponsibleForQueueSync
        {
            get { return CurrentSubCluster == null ? false : CurrentSubCluster.IsCoordinator; }
        }

        /// <summary>
        /// Persistence duty needs a configured store with persistence enabled and this node being
        /// its sub-cluster's coordinator; any missing condition yields false.
        /// </summary>
        internal override bool IsResponsibleForDataPersistence
        {
            get
            {
                if (_context.DataPersistenceStore is not null &&
                    _context.DataPersistenceStore.IsPersistenceEnabled)
                    return CurrentSubCluster != null && CurrentSubCluster.IsCoordinator;
                else
                    return false;
            }
        }

      
        internal override long ConfiguredCacheSize
        {
            get { return _originalSize; }
        }


        /// <summary>
        /// After the base handling, the bucket id is sent to the other replica at critical priority
        /// with GET_FIRST, so the peer learns that the bucket finished loading. Nothing is sent
        /// when no other replica is known.
        /// </summary>
        public override void OnBucketCompletelyLoaded(int bucketId)
        {
            base.OnBucketCompletelyLoaded(bucketId);
            if (otherReplica != null)
            {
                Function func = new Function((int)OpCodes.OnBackEndBucketLoaded, new object[] { bucketId }, true);
                Cluster.SendMessage(otherReplica, func, GroupRequest.GET_FIRST, false, Priority.Critical);
            }
        }

        /// <summary>
        /// A no-op when the internal cache does not exist.
        /// </summary>
        public override void EnqueueSyncToken(AggregateSyncToken aggregateCommitToken)
        {
            _internalCache?.EnqueueSyncToken(aggregateCommitToken);
        }

        internal override bool IsClusterUnderStateTransfer()
        {
            return Clustered_InStateTransfer(null);
        }

        /// <summary>
        /// Only the node responsible for persistence reacts. If any bucket failed to load because
        /// the cache was full, loading is restarted before the size-expansion observer is told.
        /// Both the loading job and the observer may be absent.
        /// </summary>
        internal override void OnCacheSizeIncreased()
        {
            if (IsResponsibleForDataPersistence)
            {
                if(_context.DataPersistenceStore.IsAnyBucketFailedDuetoCacheFull)
                {
                    _loadingJob?.LoadData();
                }
                _cacheSizeExpansionObserver?.OnCacheSizeIncreased();
            }
        }

        /// <summary>
        /// Replication continues only while a peer replica address is known.
        /// </summary>
        public bool ShouldContinueReplication()
        {
            if (otherReplica != null)
                return true;
            return false;
        }

        /// <summary>
        /// Broadcasts the locked buckets for a module to the whole cluster at low priority and
        /// waits for an absolute majority. The payload also carries whether this node is a
        /// coordinator and its address.
        /// </summary>
        internal override void AnnounceModuleStateTransfer(ArrayList lockedBuckets, string moduleName)
        {
            Function func = new Function((int)OpCodes.ClusterModuleStateTransfer, new object[] { lockedBuckets, moduleName, _currGroup.IsCoordinator, LocalAddress }, false);
            Cluster.Broadcast(func, GroupRequest.GET_ABS_MAJORITY, false, Priority.Low);
        }


        /// <summary>
        /// Asks the cluster coordinator to lock the given buckets for a module on behalf of this
        /// sub-cluster's coordinator. A missing reply, or a reply that is not a Hashtable, yields
        /// null.
        /// </summary>
        internal override Hashtable LockModuleBuckets(ArrayList buckets, string moduleName)
        {
            object result = null;
            try
            {
                Function func = new Function((int)OpCodes.LockUnlockMutipleForModule,
                    new object[] { buckets, CurrentSubCluster.Coordinator, moduleName }, false);
                result = Cluster.SendMessage(Cluster.Coordinator, func, GroupRequest.GET_FIRST, false, Priority.Critical);

                if (result == null)
                    return null;
                return result as Hashtable;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        internal override void InstallDistributionMap(DistributionInfo distributionInfo)
        {
            // In case of start/restart server, the hashmap will install after booting replica.
            if (!_context.IsStartedAsMirror)
                _mirrorCacheLatch.WaitForAny((byte)StateTransferStatus.HASMAP_INSTALL_COMPLETE);

            // The map is handed on only if a mirror cache exists on this node.
            if (_mirrorCache != null)
            {
                NCacheLog?.CriticalInfo("POR.InstallDistributionMap", "Installing Hashmap at replica.");
                _mirrorCache.InstallDistributionMap(distributionInfo);
            }
        }

        /// <summary>
        /// Search-module replica counters follow the same rule: they are read from the mirror, or
        /// reported as 0 when there is no mirror.
        /// </summary>
        public override double GetLuceneReplicaCounters(string counterName)
        {
            if (_mirrorCache != null)
            {
                return _mirrorCache.GetCachingModuleCounters(counterName);
            }

            return 0;
        }
    }

    /// <summary>
    /// Scheduler task that makes the parent announce its presence on every run, passing false. The
    /// interval defaults to 5000 in the scheduler's units unless another period is given.
    /// </summary>
    internal class PeriodicPresenceAnnouncer : Common.Threading.TimeScheduler.Task
    {
        private IPresenceAnnouncement _parent = null;
        private long _period = 5000;

        public PeriodicPresenceAnnouncer(IPresenceAnnouncement parent)
        {
            _parent = parent;
        }

        public PeriodicPresenceAnnouncer(IPresenceAnnouncement parent, long period)
        {
            _parent = parent;
            _period = period;
        }

        /// <summary>
        /// Cancelling clears the parent under the instance lock; IsCancelled reads the same field
        /// under the same lock, so the scheduler sees the task as cancelled from then on.
        /// </summary>
        public void Cancel()
        {
            lock (this)
            {
                _parent = null;
            }
        }

        #region Task Members

        bool Common.Threading.TimeScheduler.Task.IsCancelled()
        {
            lock (this)
            {
                return _parent == null;
            }
        }

        long Common.Threading.TimeScheduler.Task.GetNextInterval()
        {
            return _period;
        }

        /// <summary>
        /// Runs after cancellation skip the call because the parent is null.
        /// </summary>
        void Common.Threading.TimeScheduler.Task.Run()
        {
            if (_parent != null)
                _parent.AnnouncePresence(false);
        }

        #endregion
    }

    /// <summary>
    /// Same cancellable scheduler pattern as the presence announcer, but it refreshes the parent's
    /// statistics, every 10000 by default.
    /// </summary>
    internal class PeriodicStatsUpdater : Common.Threading.TimeScheduler.Task
    {
        private ClusterCacheBase _parent = null;
        private long _period = 10000;

        public PeriodicStatsUpdater(ClusterCacheBase parent)
        {
            _parent = parent;
        }

        public PeriodicStatsUpdater(ClusterCacheBase parent, long period)
        {
            _parent = parent;
            _period = period;
        }

        public void Cancel()
        {
            lock (this)
            {
                _parent = null;
            }
        }

        #region Task Members

        bool Common.Threading.TimeScheduler.Task.IsCancelled()
        {
            lock (this)
            {
                return _parent == null;
            }
        }

        long Common.Threading.TimeScheduler.Task.GetNextInterval()
        {
            return _period;
        }

        void Common.Threading.TimeScheduler.Task.Run()
        {
            if (_parent != null)
                _parent.UpdateStatistics();
        }

        #endregion
    }

    /// <summary>
    /// Async task that raises a cluster Poll function carrying the stored operation context on the
    /// parent cache.
    /// </summary>
    internal class PollTask : Common.Threading.AsyncProcessor.IAsyncTask
    {
        private ClusterCacheBase _parent;
        private OperationContext _operationContext;

        public PollTask(ClusterCacheBase parent, OperationContext operationContext)
        {
            _parent = parent;
            _operationContext = operationContext;
        }

        #region IAsyncTask Members

        void Common.Threading.AsyncProcessor.IAsyncTask.Process()
        {
            try
            {
                if (_parent != null)
                {
                    Function func = new Function((int)ClusterCacheBase.OpCodes.Poll, new object[] { _operationContext }, true);
                    _parent.RaiseGeneric(func);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }

    internal class PORCallBalancer
    {
        /// <summary>
        /// Round-robin cursor kept across calls, so successive selections rotate through the unit's
        /// servers.
        /// </summary>
        private int _lastServ = 0;

        /// <summary>
        /// Select a node to provide the data
        /// </summary> 
        internal Address SelectNode(ClusterCacheStatistics clusterStats, SubCluster targetGroup, Address localAddress)
        {
            ArrayList servers = targetGroup.Servers;
            ArrayList perServerInfo = clusterStats.Nodes;
            int cnt = servers.Count; //no. of server in the unit
            Address selectedNode = null;

            // First pass: a running server whose IP matches the local address is returned at once.
            // Only the IP is compared, so any running server on the same host qualifies.
            foreach (Address camandidateNode in servers)
            {
                if (camandidateNode.IpAddress.Equals(localAddress.IpAddress))
                {
                    if (this.IsNodeRunning(camandidateNode, perServerInfo))
                    {
                        return camandidateNode;
                    }
                }
            }

            // Round-robin fallback tries at most as many servers as the unit has. For example,
            // with 3 servers and the cursor at 2, it tries index 2 and moves the cursor to 0, then
            // tries 0 and 1 if needed, and returns null after three dead nodes.
            do
            {
                selectedNode = (Address)servers[_lastServ % servers.Count];
                _lastServ = ++_lastServ % servers.Count;

                //ensuring that target node is alive
                if (this.IsNodeRunning(selectedNode, perServerInfo))
                {
                    return selectedNode;
                }

                cnt--;
            }
            while (cnt > 0);

            return null;
        }

        /// <summary>
        /// A node counts as running only if it has a stats entry with an equal address and the
        /// Running bit set; a node missing from the statistics counts as not running.
        /// </summary>
        private bool IsNodeRunning(Address node, ArrayList nodeInfos)
        {
            foreach (NodeInfo statsViewer in nodeInfos)
            {
                if (statsViewer.Address.CompareTo(node) == 0)
                {
                    return statsViewer.Status.IsAnyBitSet(ClusterCacheBase.NodeStatus.Running);
                }
            }

            return false;
        }
    }
}
