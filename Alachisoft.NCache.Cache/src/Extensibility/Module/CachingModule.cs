using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.DataTypes;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Topologies.Clustered.Mirroring;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Extensibility.Statistics;
using Alachisoft.NGroups;
using Alachisoft.NCache.Runtime.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NodeStatus = Alachisoft.NCache.Caching.Topologies.Clustered.ClusterCacheBase.NodeStatus;


namespace Alachisoft.NCache.Extensibility.Module
{
    public abstract class CachingModule : IDisposable, IModuleDataChangeListener, IModuleClusterParticipant
    {
        protected CacheContext _cacheContext;

#if CLUSTER_LAYER
        /// <summary>
        /// Manages the replication of in-memory state using a pluggable replication strategy.
        /// </summary>
        public CachingModuleReplicationManager ReplicationMgr { get; set; }
#endif

        Hashtable _corresponders;
        public IDistributionManager DistributionMgr { get; set; }

        public string Name { get; protected set; }

        public string CacheName { get; protected set; }

        private DistributionInfo _disInfo;
        internal DistributionInfo DistributionInfo
        {
            get
            {
                return _disInfo;
            }
            set
            {
                lock (_distributionMapLock)
                {
                    _disInfo = value;
                }
            }
        }
        private object _lockDisInfo = new object();

        public abstract long ModuleSize { get; }

        public abstract IList<CacheTopology> SupportedTopologies { get; set; }

        public abstract List<byte[]> ProcessCommand(string clientID, List<byte[]> commandBuffer, Address destination);

        public abstract void ProcessInternalCommand(string clientID, object[] args);

        private ReaderWriterLockSlim _rwBucketsLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// BucketId -> BucketStatusClass which denotes if state transfer is complete for this bucket or not...
        /// Only used in case of Partitions-Of-Replica...
        /// </summary>
        internal Hashtable _bucketStateTxfrStatus = new Hashtable();

#if CLUSTER_LAYER
        /// <summary>
        /// DistributionMap object, for mapping hashcodes to nodes and vice versa.
        /// </summary>
        private DistributionMapPersister _distributionMapPersister;
#endif

        protected bool _doStateTransfer = false;

        public CacheContext CacheContext
        {
            get { return _cacheContext; }
        }

        public string Version { get; set; }

#if CLUSTER_LAYER
        SyncDistibutionMapTask _syncMapTask;
#endif
        object _installMapLock = new object();

        object _distributionMapLock = new object();

#if CLUSTER_LAYER
        ModuleStateTransferTask _stateTransferTask;
#endif
#if CLUSTER_LAYER
        ModuleStateTrxfrForReplicaTask _porStateTransferTask;
#endif

        /// <summary>
        /// Path of the mapping file on the databse's publi share.
        /// </summary>
        public string ModuleMapPath { get; protected set; }

        /// <summary>
        /// Path of the module indexes on to the databases public share.
        /// </summary>
        protected string IndexDataPath { get; set; }

        public Latch _statusLatch = new Latch(0);
        private Latch _counterLatch = new Latch(0);

        protected Hashtable BucketStateTxfrStatus

        {
            get { return _bucketStateTxfrStatus; }
            set { _bucketStateTxfrStatus = value; }
        }

        public virtual bool ExpectNonModuleDataEvents
        {
            get { return false; }
        }

        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// The source is created lazily on first read, and again after disposal. A token obtained
        /// before a member join is cancelled by CancelToken.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get
            {
                if (_cancellationTokenSource == null)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                return _cancellationTokenSource.Token;
            }
        }

        private object _lockCancellationTokenSource = new object();

        /// <summary>
        /// The order is required. The module path must be set before the distribution manager loads
        /// the map from it. The stats collector must exist before counters are loaded.
        /// </summary>
        public CachingModule(CacheContext context)
        {
            _cacheContext = context;
            // The status starts as Initializing. On the local topology it switches to Running
            // immediately in InitializeDistributionManager; on other topologies it switches when
            // the first map is installed.
            _statusLatch.SetStatusBit(NodeStatus.Initializing, 0);
            CacheName = context.CacheConfig.Name;
            SetModulePath();
            InitializeDistributionManager();
            InitializeModuleStatsCollector();
            LoadModuleCounters();
        }

        /// <summary>
        /// Installs the map loaded at construction or the current one, then restarts map sync. It
        /// also runs after every membership change.
        /// </summary>
        public virtual bool Initialize()
        {
            DistributionMgr.LocalAddress = CacheContext.LocalAddress;
            _cacheContext.NCacheLog.CriticalInfo("CachingModule.Initialize", "Initialize caching module.");
#if CLUSTER_LAYER
            InstallHashMap(DistributionInfo);

            StartSyncMap();
#endif
            return true;
        }

        /// <summary>
        /// Sets path for the ModuleOperations map. This path is
        /// also used by the client applications to retrieve map.
        /// </summary>
        protected virtual void SetModulePath()
        {
            var moduleMapLocation = string.Empty;
            // The map path is set only when an "IndexPath" parameter is present. An empty value
            // falls back to the default distribution directory. Index data always lives in a
            // "data" folder under that path.
            if (_cacheContext.Config.Parameters != null && _cacheContext.Config.Parameters.TryGetValue("IndexPath", out moduleMapLocation))
            {
                if (string.IsNullOrEmpty(moduleMapLocation))
                {
                    moduleMapLocation = AppUtil.MapDistributionDir;
                }

                ModuleMapPath = moduleMapLocation;
                IndexDataPath = System.IO.Path.Combine(moduleMapLocation, "data");
            }
        }

#if CLUSTER_LAYER
        private void StartSyncMap()
        {
            // Only the coordinator runs map sync. The task is created once and restarted on every
            // Initialize.
            if (CacheContext.ClusterInfo.IsCoordinator)
            {
                if (_syncMapTask == null)
                {
                    _syncMapTask = new SyncDistibutionMapTask(_cacheContext);
                }

                _syncMapTask.StartSyncMap();
            }
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Only a node not started as a mirror writes the map. The persister is created on first
        /// use for the module map path and cache name. A clone is written so that later changes to
        /// the live info do not alter what is being saved.
        /// </summary>
        internal void PersistMap()
        {
            lock (_lockDisInfo)
            {
                if (!CacheContext.IsStartedAsMirror)
                {
                    if (_distributionMapPersister == null)
                        _distributionMapPersister = DistributionMapPersisterManager.
                            GetDistributionMapPersister(ModuleMapPath, CacheName);

                    _distributionMapPersister.PersistDistributionInfo(DistributionInfo.Clone() as DistributionInfo);
                }
            }
        }
#endif

        /// <summary>
        /// Removes the cached state that was related to a cache item stored on the object specified by the unique uid
        /// </summary>
        /// <param name="objectUid">Unique identifier of the object</param>
        public virtual void RemoveServerObject(string objectUid) { }

        /// <summary>
        /// Initializes the DistributionManager based on the topology
        /// </summary>
        protected virtual void InitializeDistributionManager()
        {
            // The local topology needs no distribution map, so it skips loading from disk and is
            // marked Running straight away.
            if (CacheContext.CacheTopology == CacheTopology.Local)
            {
                DistributionMgr = new LocalCacheDistributionManager(_cacheContext);
                _statusLatch.SetStatusBit(NodeStatus.Running, NodeStatus.Initializing);
                return;
            }
#if CLUSTER_LAYER

            var configuredCacheSize = _cacheContext.CacheConfig;
            int mem_assigned_percent = 0;
            long storage_size_bytes = 0;
            if (configuredCacheSize != null)
            {
                mem_assigned_percent = configuredCacheSize.AutoLoadBalancing.Threshold;
                // The configured storage size is taken as megabytes. For example, 1024 becomes
                // 1,073,741,824 bytes.
                storage_size_bytes = ToBytes(Convert.ToInt64(configuredCacheSize.Storage.Size));
            }

            // For clustered topologies a persisted distribution map must already exist at the
            // module map path. Without one, startup fails with a configuration exception.
            DistributionInfo = GetDistributionMap();
            if (DistributionInfo == null)
            {
                throw new ConfigurationException($"Failed to fetch distribution map for cache '{_cacheContext.CacheConfig.Name}'. Distribution map must be exist to start {_cacheContext.CacheConfig.Name} on server {_cacheContext.ClusterInfo.LocalAddress}.");
            }
            ArrayList exist_servers = GetExistServer(DistributionInfo.DistributionMaps.Hashmap);
            switch (CacheContext.CacheTopology)
            {
                case CacheTopology.Clustered:
                    DistributionMgr = new Caching.Topologies.Clustered.DistributionManager(mem_assigned_percent, storage_size_bytes, DistributionInfo.DistributionMaps, exist_servers, DistributionInfo.BucketsStats, _cacheContext.NCacheLog, -1, false);
                    break;
                case CacheTopology.PartitionOfReplicas:
                case CacheTopology.PartitionedReplicas:
                    MirrorManager mirrorMgr = new MirrorManager(_cacheContext.NCacheLog);
                    // The mirror manager is seeded from the stored cache nodes when they are
                    // present, so replica pairs are known before the first install.
                    if (DistributionInfo.CacheNodes != null)
                        mirrorMgr.Update(DistributionInfo.CacheNodes);

                    DistributionMgr = new PartitionedReplicaDistributionManager(mem_assigned_percent, storage_size_bytes,
                        DistributionInfo.DistributionMaps, exist_servers,
                        DistributionInfo.BucketsStats, mirrorMgr, _disInfo.PartitionNodesInfo,
                        _cacheContext.NCacheLog, -1, false);
                    break;
            }

            // Any clustered topology other than the two handled above leaves the manager unset,
            // and startup fails here.
            if (DistributionMgr == null) throw new Exception("DistributionManager can not be null");
#endif
        }

#if CLUSTER_LAYER
        /// <summary>
        /// Every bucket id from 0 up to the total bucket count that this node does not own is
        /// handed to RemoveExtraBucket.
        /// </summary>
        internal void RemoveExtraBuckets()
        {
            List<int> localBucket = DistributionMgr.GetBucketIdOwnedbyMe();

            for (int i = 0; i < DistributionMgr.TotalBuckets; i++)
            {
                if (!localBucket.Contains(i))
                {
                    RemoveExtraBucket(i);
                }
            }
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Collects StateTranfer information.
        /// </summary>
        public virtual StateTxfrInfo GetData(int currentBucket, Chunck chunck, System.IO.Stream sender, Address receiveer, bool moveData)
        {
            throw new NotSupportedException();
        }
#endif

        /// <summary>
        /// Forwards the ModuleOperation to selected target nodes to complete the point in time replication.
        /// </summary>
        /// <param name="operationContext"></param>
        public virtual void ReplicateOperation(ModuleOperationContext operationContext) { }

#if CLUSTER_LAYER
        /// <summary>
        /// Defines how the local cache gets intialized in a cluster.
        /// Includes distribution map, side of each hashmap, and data.
        /// </summary>
        public virtual void InitializeModuleReplicationManager()
        {
            try
            {
                // The replication manager is created once and reused. Each call replaces its
                // sub-groups with those built from the current partition layout, then restarts
                // replication.
                if (ReplicationMgr == null) ReplicationMgr = new CachingModuleReplicationManager(_cacheContext.CacheRuntimeContext);

                if (DistributionMgr is PartitionedReplicaDistributionManager distMan) ReplicationMgr.DistributionManager = distMan;

                Hashtable subGroup = null;
                if (DistributionInfo != null)
                {
                    subGroup = GetModuleSubCluster(DistributionInfo);
                }

                if (ReplicationMgr != null)
                {
                    lock (ReplicationMgr.SubGroups.SyncRoot)
                    {
                        ReplicationMgr.SubGroups = subGroup;
                    }

                    ReplicationMgr.SetReplicationData();
                    ReplicationMgr.StartReplication();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
#endif

#if CLUSTER_LAYER
        internal DistributionInfo SynchronizeMap(IList<ServerDistributionInfo> serverDistributionInfo)
        {
            return DistributionInfo.Clone() as DistributionInfo;
        }
#endif

        protected void RegisterDataChangeListener()
        {
            CacheContext.CacheRuntimeContext.CacheImpl.RegisterModuleDataChangeListener(Name, this);
        }

       

        /// <summary>
        /// Transfer tasks are stopped before the final counters are set and the map is persisted,
        /// so the saved map reflects the last state. The stats collector is disposed before the
        /// token.
        /// </summary>
        public virtual void Dispose()
        {
            _statusLatch.Clear();
            _statusLatch.Dispose();
#if CLUSTER_LAYER

            if (_syncMapTask != null)
            {
                _syncMapTask.Dispose();
            }

            if (_stateTransferTask != null)
            {
                _stateTransferTask.Stop();
                _stateTransferTask = null;
            }

            if (_porStateTransferTask != null)
            {
                _porStateTransferTask.Stop();
                _porStateTransferTask = null;
            }
#endif

            SetBucketCounters();

#if CLUSTER_LAYER
            if (CacheContext.CacheTopology != CacheTopology.Local)
                PersistAndUpdateMap();
#endif

            _cacheContext.CacheRuntimeContext.ModulePerfStatsColl.Dispose();

            DisposeCancellationToken();

            _cacheContext?.NCacheLog?.CriticalInfo("CachingModule.Dispose", "Caching module is disposed.");
        }

        public void SetBucketCounters()
        {
            // Index 0 holds the count of buckets to send and index 1 the count of buckets to
            // receive.
            int[] asendRecvBuckets = DistributionMgr.GetCountsOfBucketsRequiringStateTransfer();
            _cacheContext.ModulePerfStatsColl.IncrementBucketsToSendCount(asendRecvBuckets[0]);
            _cacheContext.ModulePerfStatsColl.IncrementBucketsToReceiveCount(asendRecvBuckets[1]);
        }

        /// <summary>
        /// Get the module's intrinsic state.
        /// </summary>
        /// <returns>The module's internal state.</returns>
        /// <remarks>
        /// This method allows the module to pass an specific type of state if it
        /// want.  The cache will simply serialize this information and allow
        /// the modules on other nodes to deserialize this information when they
        /// received a call to <see cref="SetModuleState"/>.
        /// </remarks>
        public virtual byte[] GetModuleState()
        {
            return new byte[0];
        }

        /// <summary>
        /// Called by the cache when cache data change occur for the cache key.
        /// </summary>
        /// <param name="key">Key of the cache item</param>
        /// <param name="data">new data reflecting the change</param>
        /// <param name="activity">What type of activity occurred?</param>
        public virtual void OnCacheDataChanged(string key, CacheEntry data, DataActivity activity)
        {
        }

        public virtual void OnModuleOperationReplication(object operation, ModuleOperationContext operationContext)
        {
        }

        /// <summary>
        /// Allows the module to set its intrisic state given ofa serialized one.
        /// </summary>
        /// <param name="state">The serialized intrisic state.</param>
        /// <remarks>
        /// The cache simply serializes and de-serializes the internal state and 
        /// allows each module to do with what it wants.
        /// </remarks>
        public virtual void SetModuleState(byte[] state)
        {
        }

        public virtual void OnModuleOperationRecieved(object operation)
        {
        }

        public virtual void OnBucketTransferCompleted(int bucketID)
        {
        }

        public virtual void OnClientDisConnected(string clientID)
        {
        }

        public virtual void OnStateTransferCompleted()
        {
        }

        public virtual void OnBucketTransferStarted(int bucketID)
        {
        }

        public virtual void OnStateTransferStarted()
        {
        }

        public virtual void OnClientConnected(string clientID)
        {
        }

        /// <summary>
        /// Called by the cache when cache data stucture change occur for the cache key.
        /// </summary>
        /// <param name="key">Key of the cache item</param>
        /// <param name="data">new data reflecting the change</param>
        /// <param name="activity">What type of activity occurred?</param>
        public virtual void OnCacheDataStuctureChanged(string key, DataTypeEntry data, DataActivity activity)
        {
        }

        /// <summary>
        /// Gets cache item size.
        /// </summary>
        /// <returns>Module size</returns>
        public virtual long GetModuleSize()
        {
            return ModuleSize;
        }

        public virtual void Evict(object evictrRatio)
        {
        }

        public virtual Address GetTargetNode(string key)
        {
            return null;
        }

        public virtual int GetBucketId(string key)
        {
            throw new NotSupportedException();
        }

#if CLUSTER_LAYER
        public virtual void LoggedOperation(StateTxfrInfo info, int bucketId)
        {
        }
#endif

#if CLUSTER_LAYER
        public virtual void InstallHashMap(DistributionInfo distributionInfo)
        {
            lock (_installMapLock)
            {
                // While a new map is being installed, the status is switched back to Initializing.
                // Callers that wait for Running (state transfer, bucket locking, status changes)
                // block until the install completes at line 514.
                if (distributionInfo == null) return;
                _statusLatch.SetStatusBit(NodeStatus.Initializing, NodeStatus.Running);
                distributionInfo.Clone();

                // Update across the modules...
                DistributionInfo = distributionInfo;

                //Install new mirror addresses...
                //And update mirror manager...
                if (_cacheContext.CacheTopology == CacheTopology.PartitionOfReplicas || _cacheContext.CacheTopology == CacheTopology.PartitionedReplicas)
                {
                    ((PartitionedReplicaDistributionManager)DistributionMgr).MirrorMgr.Update(distributionInfo.CacheNodes);
                    InitializeModuleReplicationManager();
                }


                // Members are rebuilt from the buckets of the new map. A bucket with a temporary
                // owner counts under that temporary address, not its permanent one.
                DistributionMgr.Members = GetExistServer(distributionInfo.DistributionMaps.Hashmap);

                if (DistributionMgr is PartitionedReplicaDistributionManager distMan)
                    distMan.PartNodesInfo = distributionInfo.PartitionNodesInfo;

                DistributionMgr.InstallHashMap(distributionInfo.DistributionMaps, null);

                DistributionMgr.MapVersion = distributionInfo.MapVersion;

                // Running is restored only after members, partition info, the hash map and the
                // version are all in place. Waiters released here therefore see a complete map.
                _statusLatch.SetStatusBit(NodeStatus.Running, NodeStatus.Initializing);
                _cacheContext?.NCacheLog?.CriticalInfo("CachingModule.InstallModuleHashMap", "Hashmap is installed.");

                NotifyClientHashmapChange();

                if (!_cacheContext.IsStartedAsMirror)
                    PersistAndUpdateMap();
            }
            // State transfer starts outside the install lock, and only when a member join has set
            // the flag. StartStateTransfer waits for Running, so it must not hold _installMapLock
            // while doing so.
            if (_doStateTransfer) StartStateTransfer();
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Returns the distinct server addresses found in the hash map, in first-seen order. A null
        /// map yields an empty list.
        /// </summary>
        private ArrayList GetExistServer(ArrayList hashMap)
        {
            ArrayList list = new ArrayList();
            if (hashMap != null)
            {
                IEnumerator ide = hashMap.GetEnumerator();
                while (ide.MoveNext())
                {
                    HashMapBucket bucket = ide.Current as HashMapBucket;
                    // A temporary address wins over the permanent one, so a node that is receiving
                    // buckets during a transfer is already counted as a member. Each address is
                    // listed once, however many buckets it holds.
                    Address serverAdd = bucket.TempAddress != null ? bucket.TempAddress : bucket.PermanentAddress;
                    if (!list.Contains(serverAdd))
                        list.Add(serverAdd);
                }
            }

            return list;
        }
#endif

#if CLUSTER_LAYER
        private Hashtable GetModuleSubCluster(DistributionInfo info)
        {
            try
            {
                Hashtable table = new Hashtable();
                // Builds one sub-cluster per partition. The coordinator node becomes the
                // sub-cluster coordinator and any other node becomes its replica. The table is
                // keyed by the sub-group name of the last node in each partition.
                foreach (DictionaryEntry entry in info.PartitionNodesInfo)
                {
                    ArrayList list = entry.Value as ArrayList;

                    ModuleSubCluster module = new ModuleSubCluster(this.CacheContext.NCacheLog);
                    foreach (PartNodeInfo node in list)
                    {

                        module.Name = node.SubGroup;
                        module.Members.Add(node.NodeAddress);

                        if (node.IsCoordinator)
                            module.Coordinator = node.NodeAddress;
                        else
                            module.ReplicaNode = node.NodeAddress;
                    }
                    table[module.Name] = module;
                }
                return table;
            }
            catch (Exception)
            {
                throw;
            }

        }
#endif

#if CLUSTER_LAYER
        private DistributionInfo GetDistributionMap()
        {

            DistributionMapPersister persister = DistributionMapPersisterManager.GetDistributionMapPersister(ModuleMapPath, CacheName);
            return persister.LoadDistributionInfo();
        }
#endif

#if CLUSTER_LAYER
        private long ToBytes(long mbytes)
        {
            return (mbytes * 1024 * 1024);
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Blocks until the module status is Running. Calling this while a map install holds the
        /// status at Initializing makes the caller wait.
        /// </summary>
        internal virtual void StartStateTransfer()
        {
            _statusLatch.WaitForAny(NodeStatus.Running);
            _cacheContext?.NCacheLog?.CriticalInfo("CachingModule.StartStateTransfer", "Status is running so continuing state transfer. Is started as mirror: " + _cacheContext.IsStartedAsMirror + ".");
            // A coordinator that is the sole member has no one to pull data from. It only settles
            // permanent addresses and returns without creating any transfer task.
            if (CacheContext.ClusterInfo.IsCoordinator && CacheContext.ClusterInfo.Members.Count == 1)
            {
                DistributionMgr.GetPermanentAddress();
                return;
            }

            if (CacheContext.NCacheLog.IsInfoEnabled)
                CacheContext.NCacheLog.Info("CachingModule.StartStateTransfer", "Requesting state transfer " + CacheContext.ClusterInfo.LocalAddress);
            
            ArrayList buckets = DistributionMgr.GetBucketsList(CacheContext.ClusterInfo.LocalAddress);
            if (_stateTransferTask == null) _stateTransferTask = new ModuleStateTransferTask(_cacheContext);
            // Send and receive counters are incremented before the transfer begins, so they show
            // the pending work while the transfer runs.
            SetBucketCounters();

            if (_cacheContext.CacheRuntimeContext.CacheImpl is PartitionOfReplicasServerCache)
            {
                ModuleSubCluster subCluster = ReplicationMgr.CurrentSubCluster;

                ArrayList buckts = new ArrayList();
                ArrayList partbuckts = new ArrayList();

                Address otherReplica = ReplicationMgr.OtherReplica;
                _cacheContext.NCacheLog.CriticalInfo("CachingModule.StateTransferStart", "Local Address : " + _cacheContext.ClusterInfo.LocalAddress + " otherReplica " + otherReplica + " ");
                if (buckets != null)
                {
                    foreach (HashMapBucket tmpbucket in buckets)
                    {
                        // Buckets whose permanent owner is the other replica of this sub-cluster
                        // go to the replica transfer. All other buckets go to the ordinary
                        // partitioned transfer. Clones are taken so the tasks do not share the
                        // installed bucket objects.
                        if (tmpbucket.PermanentAddress.Equals(otherReplica))
                        {
                            buckts.Add(tmpbucket.Clone());
                        }
                        else
                        {
                            partbuckts.Add(tmpbucket.Clone());
                        }
                    }
                }

                // The coordinator runs both transfers: partitioned buckets from other partitions,
                // and replica buckets from its own replica. A non-coordinator replica passes the
                // whole bucket list to the replica transfer only.
                if (subCluster.IsCoordinator(_cacheContext.ClusterInfo.LocalAddress))
                {
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", " I'm current group coordinator. and my replica is " + (otherReplica == null ? " null." : otherReplica.ToString()));
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", "                  Total Buckets : " + (buckets != null ? buckets.Count.ToString() : "null"));
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", " Partitioned StateTrxfr Buckets : " + partbuckts.Count);
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", "         POR StateTrxfr Buckets : " + buckts.Count);

                    _stateTransferTask.DoStateTransfer(partbuckts);

                    if (_porStateTransferTask == null)
                    {
                        _porStateTransferTask = new ModuleStateTrxfrForReplicaTask(CacheContext, DistributionMgr as DistributionManager);
                    }

                    _cacheContext.NCacheLog.CriticalInfo("CachingModule.StartStateTransfer", "Coordinator " + _cacheContext.ClusterInfo.LocalAddress + " started replica " + otherReplica + " State Transfer."); _porStateTransferTask.DoStateTransfer(buckts);
                }
                else
                {
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", " I'm not current group coordinator.");
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", "                  Total Buckets : " + buckets.Count);
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", " Partitioned StateTrxfr Buckets : " + partbuckts.Count);
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("CachingModuleMirror.StartStateTxfr", "         POR StateTrxfr Buckets : " + buckts.Count);
                    if (_porStateTransferTask == null) _porStateTransferTask = new ModuleStateTrxfrForReplicaTask(CacheContext, DistributionMgr as DistributionManager);
                    _cacheContext.NCacheLog.CriticalInfo("CachingModule.StartStateTransfer", "Replica " + _cacheContext.ClusterInfo.LocalAddress + " started State Transfer."); _porStateTransferTask.DoStateTransfer(buckets);
                }
            }
            else
            {
                _stateTransferTask.DoStateTransfer(buckets);
            }

           
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Serves one chunk request from a peer's state transfer. The chunk and the expected
        /// transfer id are passed through so the corresponder can continue from where the previous
        /// request stopped.
        /// </summary>
        internal OperationResponse TransferBucket(ArrayList bucketIds, Chunck chunck, byte transferType, int expectedTxfrId, Address sender, bool por)
        {
            if (_corresponders == null) _corresponders = new Hashtable();

            ModuleStateTxfrCorresponder correspondent = null;
            StateTxfrInfo info;
            lock (_corresponders.SyncRoot)
            {
                correspondent = _corresponders[sender] as ModuleStateTxfrCorresponder;
                if(por)
                    lock (_bucketStateTxfrStatus.SyncRoot)
                    {
                        // On a node started as a mirror, the first replica-transfer request, when
                        // no corresponder exists yet, clears the per-bucket transfer status. That
                        // status is then rebuilt for the new round of transfers.
                        if (_cacheContext.IsStartedAsMirror && _corresponders.Count == 0) _bucketStateTxfrStatus.Clear();
                    }
                // One corresponder is kept per sending node and reused across chunk requests from
                // that node. It is removed when the sender signals the end of its transfer or
                // leaves the cluster.
                if (correspondent == null)
                {
                    correspondent = new ModuleStateTxfrCorresponder(this, DistributionMgr as DistributionManager, sender, transferType, _cacheContext);
                    _corresponders[sender] = correspondent;
                }
            }

            //Perform a state transfer over here...
            info = correspondent.TransferBucket(bucketIds, chunck, expectedTxfrId);
            //Update perf. stats
            if (info != null)
                _cacheContext.ModulePerfStatsColl.IncrementByStateTransferPerSec(info.DataSize);

            return new OperationResponse()
            {
                SerializablePayload = info,
                SerilizationStream = info?.SerlizationStream
            };
        }
#endif

#if CLUSTER_LAYER
        public virtual Chunck PerformStateTransferOperation(StateTxfrInfo info, int bucketId, string type)
        {
            return null;
        }
#endif

#if CLUSTER_LAYER
        public virtual void InstallState(StateTxfrInfo info)
        {
        }
#endif

#if CLUSTER_LAYER
        public virtual void RemoveBucket(Address requestingNode, int bucketId, string type)
        {
        }
#endif

        #region OverRiden

#if CLUSTER_LAYER
        /// <summary>
        /// Only the coordinator locks buckets. On any other node, or when locking throws, the
        /// result is null, and the requester has to treat null as "nothing locked".
        /// </summary>
        internal Hashtable LockBuckets(ArrayList buckets, Address owner)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);

            Hashtable result = null;
            try
            {
                if (CacheContext.ClusterInfo.IsCoordinator)
                {
                    if (CacheContext.NCacheLog.IsInfoEnabled) CacheContext.NCacheLog.Info("received lock bucket request from " + owner);

                    //Lock the desired buckets...
                    result = DistributionMgr.LockBuckets(buckets, owner);
                }
                else
                {
                    CacheContext.NCacheLog.Error("CachingModule.LockBuckets", "i am not coordinator but i have received bucket lock request.");
                }
            }
            catch (Exception)
            {
                return result;
            }

            return result;
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Waits for Running, then sorts the requested bucket ids by whether the requester is their
        /// temporary owner. Each bucket is read and changed under the installed map's own lock.
        /// </summary>
        internal Hashtable LockModuleBucketsPOR(ArrayList buckets, Address owner)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);

            ArrayList lockedBuckets = new ArrayList();
            ArrayList tempOwnwedBuckets = new ArrayList();
            ArrayList notifyTargetMirrorBuckets = new ArrayList();

            Hashtable htResult = new Hashtable();

            ArrayList bucketsList = null;
            IList installedMap = DistributionMgr.InstalledHashMap;

            try
            {
                bucketsList = buckets;
                if (bucketsList != null)
                {
                    foreach (int bucketId in bucketsList)
                    {
                        lock (installedMap.SyncRoot)
                        {
                            HashMapBucket bucket = (HashMapBucket)installedMap[bucketId];
                            if (CacheContext.ClusterInfo.IsCoordinator)
                            {
                                // Only a coordinator marks buckets here. A bucket whose temporary
                                // owner is the requester is put under state transfer and reported
                                // back as owner-mirror; any other bucket is reported for the
                                // target mirror.
                                if (bucket.TempAddress.CompareTo(owner) == 0)
                                {
                                    if (bucket.Status != BucketStatus.UnderStateTxfr)
                                    {
                                        bucket.Status = BucketStatus.UnderStateTxfr;
                                        CacheContext.NCacheLog.Info("CachingModule.LockModuleBuckets", "Status of bucket : " + bucket.BucketId + " changed to BucketStatus.UnderStateTxfr");
                                    }
                                    if (!tempOwnwedBuckets.Contains(bucketId))
                                        tempOwnwedBuckets.Add(bucketId);
                                }
                                else
                                {
                                    if (!notifyTargetMirrorBuckets.Contains(bucketId))
                                        notifyTargetMirrorBuckets.Add(bucketId);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CacheContext.NCacheLog.Info("CachingModule.LockModuleBuckets", ex.ToString());
                return htResult;
            }
            // The Success list is always returned empty from this method; only the two notify
            // lists are filled. If an exception occurs, an empty table is returned with none of
            // the keys.
            htResult[BucketLockResult.Success] = lockedBuckets;
            htResult[BucketLockResult.NotifyTargetMirror] = notifyTargetMirrorBuckets;
            htResult[BucketLockResult.NotifyOwnerMirror] = tempOwnwedBuckets;
            return htResult;
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Called when each of the node has done transfering state for a module.
        /// </summary>
        /// <param name="requestingNode"></param>
        public virtual void SignalEndOfModuleStateTxfr(Address requestingNode)
        {
            if (_corresponders != null)
            {
                ModuleStateTxfrCorresponder cors = _corresponders[requestingNode] as ModuleStateTxfrCorresponder;

                if (cors != null)
                {
                    if (_cacheContext.NCacheLog.IsInfoEnabled)
                        _cacheContext.NCacheLog.Info("CachingModule.SignalEndOfModuleStateTxfr", requestingNode + " Corresponder removed.");
                    cors.Dispose();
                    _corresponders.Remove(requestingNode);
                }
            }
        }
#endif

        #endregion

#if CLUSTER_LAYER
        internal void PrintHashMap(string ModuleName)
        {
            ((_cacheContext.CacheRuntimeContext.CacheImpl as ClusterCacheBase)).PrintHashMap(DistributionMgr.InstalledHashMap, DistributionMgr.BucketsOwnershipMap, ModuleName);
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// After a transfer, the bucket stats reported by the node are merged first. Clients are
        /// then told about the new map, and temporary owners are made permanent.
        /// </summary>
        internal void EndStateTransfer(object result)
        {
            if (result is NodeInfo info)
            {
                DistributionMgr.UpdateBucketStats(info.Statistics?.ModuleLocalBuckets, info.Address);
            }

            /// Notify the clients of hashmap change....
            NotifyClientHashmapChange();
            DistributionMgr.GetPermanentAddress();
            LoadModuleCounters();
        }
#endif

        public virtual void RemoveExtraBucket(int bucketId)
        {

        }

#if CLUSTER_LAYER
        internal void AckModuleStateTxfr(ArrayList bucketIds, Address requestingNode, string type)
        {
            try
            {
                foreach (int bucketId in bucketIds)
                {
                    //Check if the bucket belongs to us or not
                    if (!DistributionMgr.VerifyTemporaryOwnership(bucketId, CacheContext.ClusterInfo.LocalAddress))
                        RemoveBucket(requestingNode, bucketId, type);
                }
            }
            catch (Exception)
            {
            }
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Waits for Running so the status change is not applied to a map that is still being
        /// installed. The new status is then persisted at once.
        /// </summary>
        internal void ChangeBucketStatusToStateTransfer(ArrayList bucketIds, Address src)
        {
            _statusLatch.WaitForAny(NodeStatus.Running);

            DistributionMgr.ChangeBucketStatusToStateTransfer(bucketIds, src);
            PersistAndUpdateMap();
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Buckets are released in the manager first, and the map is persisted next, so the saved
        /// map no longer shows them as locked. Only then are the module's per-bucket structures
        /// initialized.
        /// </summary>
        internal void ReleaseBuckets(ArrayList bucketIds, Address src)
        {
            DistributionMgr.ReleaseBuckets(bucketIds, src);
            PersistAndUpdateMap();
            InitializBucket(bucketIds);
        }
#endif

        public virtual void InitializBucket(ArrayList bucketId)
        {

        }

#if CLUSTER_LAYER
        internal void NotifyClientHashmapChange()
        {
            // Do not delegate if the module is running as a mirror...
            if (CacheContext.IsStartedAsMirror) return;

            CacheContext.Cache.NotifyModuleClientHashmapChange(Name);
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Clears the member-join flag first, so installing a map handed down this way never starts
        /// a state transfer. The cache on a non-mirror node installs the same map afterwards.
        /// </summary>
        internal void InstallDistributionMap(DistributionInfo distributionInfo)
        {
            _cacheContext.NCacheLog?.CriticalInfo("CachingModule.InstallDistributionMap", "Install distribution map");
            _doStateTransfer = false;
            InstallHashMap(distributionInfo);

            if (!_cacheContext.IsStartedAsMirror)
                ((CacheContext.CacheImpl as PartitionedCommonBase)).InstallDistributionMap(distributionInfo);
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Copies the manager's current hash map, ownership map, stats and bucket count into the
        /// distribution info, and gives it a new version and a new map id. It then writes it to
        /// disk unless this node runs as a mirror, which keeps the map in memory only.
        /// </summary>
        private void PersistAndUpdateMap()
        {
            lock (_lockDisInfo)
            {
                // A missing distribution info is created empty, so the fields below always have an
                // object to fill.
                if (_disInfo == null)
                {
                    DistributionInfo = new DistributionInfo();
                }
                // The map version is bumped on the manager and copied into the distribution info
                // in one expression, so both hold the same number. For example, version 7 becomes
                // 8 on both before the map is persisted.
                DistributionInfo.MapVersion = DistributionMgr.MapVersion = DistributionMgr.MapVersion + 1;
                DistributionInfo.MapId = Guid.NewGuid().ToString();
                DistributionInfo.BucketsStats = DistributionMgr.BucketStats;
                DistributionInfo.CacheName = CacheName;
                DistributionInfo.TotalBuckets = DistributionMgr.TotalBuckets;

                if (_disInfo.DistributionMaps == null)
                {
                    DistributionInfo.DistributionMaps = new
                        DistributionMaps(DistributionMgr.InstalledHashMap, DistributionMgr.BucketsOwnershipMap);
                }
                else
                {
                    DistributionInfo.DistributionMaps.Hashmap = DistributionMgr.InstalledHashMap;
                    DistributionInfo.DistributionMaps.BucketsOwnershipMap = DistributionMgr.BucketsOwnershipMap;
                }

                // Partition-of-replicas maps also carry the partition node layout and the mirror
                // cache nodes. Installing the map on another node needs both to rebuild its mirror
                // manager.
                if (DistributionMgr is PartitionedReplicaDistributionManager distMan)
                {
                    DistributionInfo.PartitionNodesInfo = distMan.PartNodesInfo;
                    DistributionInfo.CacheNodes = distMan.MirrorMgr.CacheNodes;
                }

                if (_cacheContext.IsStartedAsMirror)
                    return;

                PersistMap();
            }
        }
#endif

#if CLUSTER_LAYER
        internal DistributionInfo GetDistributionInfo()
        {
            return DistributionMgr?.GetDistributionInfo();
        }
#endif



        #region Helper Methods

#if CLUSTER_LAYER
        /// <summary>
        /// Execute proxy command on the specified node. Returns the result of the operation.
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="clientID"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        public List<byte[]> ExecuteProxyCommand(Address destination, string clientID, List<byte[]> payload)
        {
            return _cacheContext.CacheImpl.ExecuteProxyCommand(destination, this.Name, this.Version, clientID, payload);
        }
#endif

#if CLUSTER_LAYER
        public void ExecuteModuleOperation(Address targetNode, object[] arguments)
        {
            _cacheContext.CacheImpl.ExecuteModuleOperation(targetNode, arguments);
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// Only stats for permanently local buckets are filled in, and only where no entry exists
        /// yet. The array is indexed by bucket id and sized to the total bucket count when absent.
        /// </summary>
        public virtual void UpdateBucketStatistcs()
        {
            BucketStatistics[] bucketStats = _cacheContext.CacheImpl._stats.LocalNode.Statistics.ModuleLocalBuckets;
            if (bucketStats == null)
                bucketStats = new BucketStatistics[DistributionMgr.TotalBuckets];

            List<int> buckets = DistributionMgr.PermanentLocalBucketIds;
            for (int i = 0; i < buckets.Count; i++)
            {
                int bucketId = buckets[i];
                if (bucketStats[bucketId] == null)
                {
                    bucketStats[buckets[i]] = new BucketStatistics();
                    GetBucketStats(ref bucketStats[buckets[i]], buckets[i]);
                }
            }

            _cacheContext.CacheImpl._stats.LocalNode.Statistics.ModuleLocalBuckets = bucketStats;
        }
#endif

        protected abstract void GetBucketStats(ref BucketStatistics bucketStatistics, int buckeId);

        #endregion

       
        #region IModuleCluster

        /// <summary>
        /// A member join cancels any operation tied to the current token and arms state transfer.
        /// The transfer then runs on the next map install. Returning false leaves further handling
        /// to the caller.
        /// </summary>
        public virtual bool OnMemberJoined(Address address, NodeIdentity identity)
        {
            _cacheContext.NCacheLog.CriticalInfo("CachingModule.OnMemberJoined", $"Member join {address}");
            CancelToken();
            _doStateTransfer = true;
            return false;

        }

        /// <summary>
        /// A departing node's corresponder is disposed, so a half-served transfer from that node
        /// holds no resources. The pending state-transfer flag is cleared.
        /// </summary>
        public virtual bool OnMemberLeft(Address address, NodeIdentity identity)
        {
            _doStateTransfer = false;
#if CLUSTER_LAYER
            if (_corresponders != null)
            {
                lock (_corresponders.SyncRoot)
                {
                    if (_corresponders != null)
                        if (_corresponders.ContainsKey(address))
                        {
                            ModuleStateTxfrCorresponder corrs = _corresponders[address] as ModuleStateTxfrCorresponder;
                            if (corrs != null)
                                corrs.Dispose();
                            _corresponders.Remove(address);
                        }

                }
            }
#endif
            return true;

        }

        /// <summary>
        /// Reinstalls the current map and restarts map sync after any membership change. The flag
        /// is reset only afterwards, so a transfer armed by a join still runs during this
        /// Initialize.
        /// </summary>
        public void OnAfterMembershipChange()
        {
            Initialize();
            _doStateTransfer = false;
        }

#if CLUSTER_LAYER
        /// <summary>
        /// On a member that joins a running cluster, before its first install: the buckets its map
        /// gives it whose data the coordinator's module map has on another member are to be taken
        /// from that member; the others install this map, and the join arms the transfer.
        /// </summary>
        internal void OnJoinedRunningCluster()
        {
            if (CacheContext.ClusterInfo.IsCoordinator || DistributionInfo == null) return;
            Address local = CacheContext.ClusterInfo.LocalAddress;
            DistributionInfo held = null;
            foreach (ServerDistributionInfo info in CacheContext.CacheImpl.AnnounceAndGetDistributionInfos(Name, null))
                if (info.Address.Equals(CacheContext.CacheImpl.Cluster.Coordinator)) held = info.DistributionInfo;
            if (held?.DistributionMaps?.Hashmap == null) return;
            ArrayList buckets = new ArrayList(DistributionInfo.DistributionMaps.Hashmap);
            buckets.AddRange(DistributionInfo.DistributionMaps.BucketsOwnershipMap[local] as ArrayList ?? new ArrayList());
            foreach (HashMapBucket bucket in buckets)
            {
                Address holder = ((HashMapBucket)held.DistributionMaps.Hashmap[bucket.BucketId]).PermanentAddress;
                if (!local.Equals(bucket.PermanentAddress) || local.Equals(holder)) continue;
                bucket.TempAddress = local;
                bucket.PermanentAddress = holder;
                bucket.Status = BucketStatus.NeedTransfer;
            }
            CacheContext.CacheImpl.SendDistributionMap(DistributionInfo, Name);
            OnMemberJoined(local, null);
        }
#endif
        #endregion

        #region - Counters -

        /// <summary>
        /// Initializes the cache performance counters.
        /// </summary>
        /// <remarks>the only time this method should be called outside the constructor is when the
        /// default values for the counters have to be updated after a service configuration reload</remarks>     
        public void InitializeModuleStatsCollector()
        {
            // Counter instances are named after the cache, plus a partition id suffix when one
            // exists, plus "-replica" on a mirror node. A mirror always uses out-of-process
            // counters.
            bool inproc = _cacheContext.CacheConfig.InProc;
            string pId = _cacheContext.CacheRuntimeContext.CacheRoot.GetCurrentParitionId();
            ICachingModuleStatisticCounter statsWriter;
            string instanceName = CacheName;
            if (pId != String.Empty)
                instanceName += "-" + pId;

            if (_cacheContext.IsStartedAsMirror)
            {
                instanceName = instanceName + "-" + "replica";
                inproc = false;
            }

            // When counters are published to the cache host, only the custom collector is used.
            // Otherwise the custom collector and the perf counter collector are combined.
            if (ServiceConfiguration.PublishCountersToCacheHost)
            {
                statsWriter = new CachingModuleCustomStatsCollector(instanceName, inproc, _cacheContext.CacheRuntimeContext);

            }
            else
            {
                CachingModuleCombinedStatsCollector combinedStatsCollector = new CachingModuleCombinedStatsCollector();

                combinedStatsCollector.RegisterStatsCollector(new CachingModuleCustomStatsCollector(instanceName, inproc, _cacheContext.CacheRuntimeContext));
                combinedStatsCollector.RegisterStatsCollector(new CachingModulePerfStatsCollector(instanceName, inproc));
                combinedStatsCollector.IsPORReplica = _cacheContext.IsStartedAsMirror;

                statsWriter = combinedStatsCollector;
            }

            statsWriter.StatsPublisher = _cacheContext.CacheRuntimeContext.MetricsPublisher;
            // The first argument evaluates to false on a mirror and to the in-proc setting
            // otherwise.
            statsWriter.InitializePerfCounters((_cacheContext.IsStartedAsMirror) ? (!_cacheContext.IsStartedAsMirror)
                                                       : inproc, true, true);
            _cacheContext.CacheRuntimeContext.ModulePerfStatsColl = statsWriter;

            // Counters are published every 5000 ms by a scheduled task.
            _cacheContext.CacheRuntimeContext.TimeSched.AddTask(new Cache.Extensibility.Statistics.CachingModuleCounterPublisherTask(this, 5000));
        }

        public virtual void UpdateModuleCounters()
        {

        }

        public virtual void LoadModuleCounters()
        {

        }
        #endregion

        #region Torken Cancellation

        /// <summary>
        /// Returns true only when a live, not yet cancelled source was cancelled by this call.
        /// </summary>
        public bool CancelToken()
        {
            lock (_lockCancellationTokenSource)
            {
                if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                    _cacheContext.NCacheLog.CriticalInfo("CahingModule.CancelToken", "Token canceled");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Disposing sets the source to null, so the next read of CancellationToken creates a fresh
        /// source.
        /// </summary>
        public void DisposeCancellationToken()
        {
            lock (_lockCancellationTokenSource)
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        #endregion
        public Latch CounterLatch
        {
            get { return _counterLatch; }
        }

        #region GETTERS

#if CLUSTER_LAYER
        internal bool IsClusterUnderStateTransfer()
        {
            return _cacheContext.CacheRuntimeContext.CacheImpl.IsModuleUnderStateTransfer(Name);
        }
#endif

#if CLUSTER_LAYER
        /// <summary>
        /// True while either the partitioned transfer task or the replica transfer task is running
        /// on this node.
        /// </summary>
        internal bool IsModuleUnderStateTransfer()
        {
            if (_stateTransferTask != null && _stateTransferTask.IsRunning)
            {
                return true;
            }

            if (_porStateTransferTask != null && _porStateTransferTask.IsRunning)
            {
                return true;
            }

            return false;
        }
#endif
        #endregion

        /// <summary>
        /// False until a distribution manager exists.
        /// </summary>
        internal bool IsBucketFunctional(int bucket)
        {
            if (DistributionMgr != null)
            {
                return DistributionMgr.IsBucketFunctional(DistributionMgr.LocalAddress, bucket);
            }

            return false;
        }
    }
}
