using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.Extensibility.Server;
using Alachisoft.NCache.Common.Extensibility.Client.RPC;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Module;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Module.Lucene.Helper;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Extensibility.Module;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Exceptions;
using Alachisoft.NCache.LuceneCachingModule.ReplicationEngine;
using Alachisoft.NCache.Cache.Extensibility.Module;
#if CLUSTER_LAYER
using Alachisoft.NCache.Extensibility.Module.StateTransfer.LoggedOperation;
#endif
using Lucene.Net;
using Lucene.Net.Analysis;
using Lucene.Net.Extensibility;
using Lucene.Net.Facet.LuceneExecutor;
using Lucene.Net.Facet;
using Lucene.Net.Index;
using Lucene.Net.Spatial;
#if CLUSTER_LAYER
using LuceneCachingModule;
#endif
using ExecutionContext = Alachisoft.NCache.Common.Module.ExecutionContext;
using ModuleOperationType = Alachisoft.NCache.Common.Module.OperationType;

namespace Alachisoft.NCache.LuceneCachingModule
{
    public class LuceneCachingModule : CachingModule
    {
        static IDataFormatService _dataFormatService = null;
        LuceneServerObjectManager _objectManager;
        bool registered;
        string _assemblyPath;
        ModuleConfig _config;
        PerfCounterManager perfCounterManager;
#if CLUSTER_LAYER
        OperationLog _operationLog = null;
#endif
        FileStream _fileStream = null;
        public override long ModuleSize
        {
            get { return 0L; }
        }
        public override IList<CacheTopology> SupportedTopologies { get; set;}
        ArrayList _renderers = new ArrayList();
        public ArrayList Renderers { get { return _renderers; } private set { _renderers = value; } }

        SerializationBinder _binder = new DistributedToActualBinder();

#if CLUSTER_LAYER
        public Dictionary<Address, StateTransferManager> _stateTransferManagers = new Dictionary<Address, StateTransferManager>();
#endif

        Hashtable _streams = Hashtable.Synchronized(new Hashtable());


        string newFile = string.Empty;
        Hashtable _activeBuckets = Hashtable.Synchronized(new Hashtable());

        public LuceneCachingModule(CacheContext context) : base(context)
        {
            context.CachingModule = this;
            _objectManager = new LuceneServerObjectManager(context);
            _assemblyPath = context.Config.ModuleAssembliesPath;
		    SupportedTopologies = new List<CacheTopology>();
            SupportedTopologies.Add(CacheTopology.Replicated);
            SupportedTopologies.Add(CacheTopology.Partitioned);
            SupportedTopologies.Add(CacheTopology.PartitionedReplicas);
            perfCounterManager = new PerfCounterManager(_cacheContext, _objectManager);

            // The data format service is static, so the first module instance to set it wins. On
            // PartitionedReplicas a mirror instance never sets it.
            if (_dataFormatService == null)
            {
                if (_cacheContext.CacheTopology == CacheTopology.PartitionedReplicas)
                {
                    if (!_cacheContext.IsStartedAsMirror)
                    {
                        _dataFormatService = context.CachingSubSystemDataService;
                        LuceneServerObjectManager.DataFormatService = _dataFormatService;
                    }
                }
                else 
                {
                    _dataFormatService = context.CachingSubSystemDataService;
                    LuceneServerObjectManager.DataFormatService = _dataFormatService;
                }
            }

            LoadDependantAssemblies();

            Name = ModuleUtil.LUCENE_MODULE_NAME;
            Version = ModuleUtil.LUCENE_MODULE_VERSION;
            _config = context.Config;

            InitializeModuleMetaData();

            ExtensibleCommandManager.Instance.Add(ExtensibleCommand.Facet, new ProcessFacetCommand());
            ExtensibleCommandManager.Instance.Add(ExtensibleCommand.Spatial,
                new SpatialCommandProcessor());
            // Status bit 1 is set on the latch at construction.
            CounterLatch.SetStatusBit(1, 0);
        }

        private void InitializeModuleMetaData()
        {
            if (IndexDataPath != null)
            {
                _objectManager.InitializeMetaData(IndexDataPath);
            }
        }

#if CLUSTER_LAYER
        public override void InitializeModuleReplicationManager()
        {
            base.InitializeModuleReplicationManager();
        }
#endif

        void LoadDependantAssemblies()
        {
            // The resolver is registered before loading, so dependencies of the Lucene assemblies
            // are found in the module folder.
            AppDomain.CurrentDomain.AssemblyResolve +=
                 new ResolveEventHandler(GetAssembly);
            AppDomain.CurrentDomain.Load(Assembly.LoadFrom(Path.Combine(_cacheContext.Config.ModuleAssembliesPath, "Lucene.Net.dll")).FullName);
            AppDomain.CurrentDomain.Load(Assembly.LoadFrom(Path.Combine(_cacheContext.Config.ModuleAssembliesPath, "Lucene.Net.Analysis.Common.dll")).FullName);
            AppDomain.CurrentDomain.Load(Assembly.LoadFrom(Path.Combine(_cacheContext.Config.ModuleAssembliesPath, "Lucene.Net.Spatial.dll")).FullName);
        }

        Assembly GetAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                string assmPath = Path.Combine(_assemblyPath, new AssemblyName(args.Name).Name + ".dll");
                return Assembly.LoadFrom(assmPath);
            }
            catch (Exception) { }
            return null;
        }

        public override void Dispose()
        {
            _objectManager?.Dispose();
            _fileStream?.Close();
            _fileStream?.Dispose();
            perfCounterManager.Dispose();

#if CLUSTER_LAYER
            foreach (StateTransferManager exp in _stateTransferManagers.Values)
            {
                exp?.Dispose();
            }
#endif

            base.Dispose();
        }

        object _lock = new object();

        ReaderWriterLock _rwLock = new ReaderWriterLock();
        Latch _stateTrfr = new Latch();


        public override void OnCacheDataChanged(string key, CacheEntry data, DataActivity activity)
        {
        }

        public override void RemoveServerObject(string objectUid)
        {
            base.RemoveServerObject(objectUid);
            if (_objectManager != null)
            {
                _objectManager.RemoveWriterAnalyzer(objectUid); // remove writer analyzers
                _objectManager.DipsoseInstance(objectUid);
            }
        }

        #region STATE TRANSFER Custom Implementation

        public override byte[] GetModuleState()
        {
            if(_objectManager == null)
            {
                _cacheContext.NCacheLog.CriticalInfo("Object Manager is null");
            }

            LuceneStateTransferInfo info = _objectManager.GetStateInfo();

            return SerializeClusterOperation(info);
        }

        public override void SetModuleState(byte[] state)
        {
            // Change listeners must be registered before any state is restored. The flag makes
            // repeat calls no-ops.
            RegisterChangelisteners();
            LuceneStateTransferInfo info = DeserializeStateInfo(state);
            lock (_lock)
            {
                foreach (KeyValuePair<string, SurrogateObjectState> pair in info.ServerObjects)
                {
                    // Entries with a null index name restore no directory or writer. Taxonomy and
                    // facet state is still restored from them.
                    if(pair.Value.IndexName != null)
                    {
                        var index = EstablishModuleState(pair.Value.IndexName, null);

                        if (index != null)
                        {
                            MaintainModuleObject(pair.Key, index, pair.Value.InstanceType, pair.Value.Analyzer as Analyzer);
                        }
                    }

                    if (pair.Value.Type == SurrogateObjectStateType.Taxonomy)
                    {
                        EstablishModuleStateForTaxonomy(pair.Value.IndexName, pair.Key, (OpenMode)pair.Value.OpenMode);
                    }
                    else if(pair.Value.Type == SurrogateObjectStateType.Facet)
                    {
                            EstablishModuleStateForFacetsConfig(pair.Key, (FacetsConfig)pair.Value.FacetsConfig);
                    }
                }
            }
        }
        

        void EstablishModuleStateForFacetsConfig(string uid, FacetsConfig facetsConfig)
        {
            _cacheContext.NCacheLog.Info("Establishing Module State for FacetsConfig");
            _objectManager.SetModuleStateForFacetsConfig(uid, facetsConfig);
        }

        void EstablishModuleStateForTaxonomy(string indexName, string objectUID, OpenMode openMode)
        {
            _cacheContext.NCacheLog.Info("Establishing Module State for taxonomy:  Index Name : " + indexName);
            _objectManager.SetModuleStateForTaxonomy(indexName, objectUID, openMode);
        }

        #endregion

        #region Cluster Replication implementation

        public override void OnModuleOperationReplication(object operation, ModuleOperationContext operationContext)
        {
            SurrogateResponse surrogateResponse = null;

            RegisterChangelisteners();

            LuceneReplicateOperation luceneOperation = DeserializeClusterOperation(operation as byte[]);

            var callInfoList = new List<byte[]>() { luceneOperation.RPCConstructorCallInfo };

            RPCCallInfo callInfo = GetCallInfo(callInfoList);
            try
            {
                switch (luceneOperation.OperationType)
                {
                    case OperationType.ObjectCreation:

                        ExecuteConstructor(luceneOperation.ClientID, callInfo.ObjectUID, callInfo.Target,
                            callInfo.Arguments as object[], operation as byte[]);

                        break;

                    case OperationType.ObjectinstanceCall:
                    
                        var surrogate = _objectManager.GetInstance(callInfo.ObjectUID, callInfo.Target);
                        var args = callInfo.Arguments as object[];
                        var writer = surrogate as SurrogateIndexWriter;

                        // The analyzer is appended here just as on the originating node, so the
                        // replica sees the same argument list.
                        if(writer != null)
                        {
                            if(writer.NeedToAttachAnalyzer(callInfo.Target, callInfo.Overload))
                            {
                                Array.Resize(ref args, args.Length + 1);
                                args[args.Length -1] = _objectManager.GetWriterAnalyzer(callInfo.ObjectUID);
                            }
                        }
                        surrogateResponse = surrogate.InvokeMethod(callInfo.Target, callInfo.Overload, FetchArguments(args), operationContext);
                        ProcessSurrogateResponse(surrogateResponse, callInfo.ObjectUID, luceneOperation.ClientID);
                   
                        break;
                    case OperationType.StaticMethod:
                        surrogateResponse = _objectManager.InvokeStaticMethod(callInfo.Target,
                            callInfo.Overload, FetchArguments(callInfo.Arguments as object[]), callInfo.StaticType, luceneOperation.ClientID);

                        ProcessSurrogateResponse(surrogateResponse, callInfo.ObjectUID, luceneOperation.ClientID);
                        break;
                    case OperationType.ClientDisconnect:
                        _objectManager.HandleClientDeath(luceneOperation.ClientID);
                        break;
                }
            }
            catch (ObjectNotInitializedException)
            {
                if (_objectManager.ClientExist(luceneOperation.ClientID))
                {
                    if (!callInfo.Target.Contains("Dispose"))
                        throw;
                }
            }
            catch (Exception operationPerformanceException)
            {
                // Rethrowing with "throw e" resets the stack trace of the exception.
                throw operationPerformanceException;
            }
        }

        void ReleaseRenewableSurrogates()
        {
            _objectManager.ReleaseRenewableSurrogates();
        }

        /// <summary>
        /// Release all surrogate objects related to the client.
        /// </summary>
        public override void OnClientDisConnected(string clientID)
        {
            // A mirror handles client disconnects itself only while its main node is not active.
            // Otherwise the main node replicates the disconnect to it.
#if CLUSTER_LAYER
            if (_cacheContext.IsStartedAsMirror && IsMainActive()) return;
#endif
            
            _objectManager.HandleClientDeath(clientID);

             if (!_cacheContext.IsStartedAsMirror)
             {
                // The disconnect carries an empty call info. Replicas use only the client ID and
                // the operation type.
                ModuleOperationContext operationContext = new ModuleOperationContext {
                    Operation = new LuceneReplicateOperation(clientID, GetCommandBuffer(new RPCCallInfo()), OperationType.ClientDisconnect)
                };
                ReplicateOperation(operationContext);
             }
        }

#if CLUSTER_LAYER
        private bool IsMainActive()
        {
            bool isMainActive = false;
            // Despite the name, the address comes from GetCoordinatorNode. The main node counts as
            // active only while that address is among the running servers.
            Address replicaAddress = ReplicationMgr.GetCoordinatorNode(_cacheContext.LocalAddress);
            if (replicaAddress != null && _cacheContext.Servers.Contains(replicaAddress))
                isMainActive = true;
            return isMainActive;

        }
#endif

        byte[] GetCommandBuffer(RPCCallInfo callInfo)
        {
            byte[] buffer;
            using (MemoryStream stream = new MemoryStream())
            {
                CompactBinaryFormatter.Serialize(stream, callInfo, null);
                buffer = stream.ToArray();
                stream.Close();
            }
            return buffer;

        }
        #endregion

        #region Observation Implementaion

        public override void InitializBucket(ArrayList bucketId)
        {
            base.InitializBucket(bucketId);
            _objectManager.InitializBucket(bucketId);
        }

        public override void OnBucketTransferCompleted(int bucketID)
        {
            // Queued operations for a bucket are released for execution only after that bucket's
            // files have fully arrived.
#if CLUSTER_LAYER
            if (_operationLog != null && _operationLog.BucketId == bucketID)
            {
                _operationLog.EnqueueAllPendingOperationForExecution();
                _cacheContext.NCacheLog.CriticalInfo($"Bucket is fully Transfered Bucket Id {bucketID} ");
            }
#endif
           
        }

#if CLUSTER_LAYER
        public override void LoggedOperation(StateTxfrInfo info, int bucketId)
        {
            // An open chunk stream from an unfinished file transfer is closed before logged
            // operations are applied.
            if(_fileStream != null)
            {
                _fileStream?.Close();
                _fileStream?.Dispose();
                _fileStream = null;
            }

            if (info != null)
            {
                HashVector data = info.data;
                if (data != null && data.Count > 0)
                {
                    // The operation log is tied to a single bucket. A different bucket ID replaces
                    // the log and drops any earlier log.
                    InitializeOperationLog(info, bucketId);

                    IDictionaryEnumerator en = data.GetEnumerator();
                    while (en.MoveNext())
                    {
                        try
                        {
                            if (en.Value != null)
                            {
                                ArrayList list = en.Value as ArrayList;
                                if (list != null)
                                {
                                    var arr = list as ArrayList;
                                    if (arr != null && arr.Count > 0)
                                    {
                                        foreach (ModuleLoggedOperation loggedData in arr)
                                        {
                                            _cacheContext.NCacheLog.CriticalInfo($"Logged Operation data : {loggedData}");
                                            _operationLog.EnqueueLoggedOperation(loggedData.Operation, info.IndexName);
                                        }
                                    }
                                }
                            }
                        }
                        catch (StateTransferException ex)
                        {
                            _cacheContext.NCacheLog.Error(" LoggedOperation " + ex.ToString() + " ");
                            throw ex;
                        }
                        catch (Exception e)
                        {
                            _cacheContext.NCacheLog.Error(Name + "LoggedOperation ", e.ToString() ?? "");
                            throw e;
                        }
                    }
                    if (_cacheContext.NCacheLog.IsInfoEnabled)
                        _cacheContext.NCacheLog.Info(Name + "LoggedOperation", "Logged Operation Received");
                }
            }
			  
        }

        private void InitializeOperationLog(StateTxfrInfo info, int bucketId)
        {
            if (_operationLog == null || _operationLog?.BucketId != bucketId)
            {
                SetOperationLog( bucketId);
            }
        }

        private void SetOperationLog(int bucketId)
        {
            if (_objectManager != null)
            {
                _operationLog = new OperationLog(bucketId, _objectManager);
            }
        }

#endif

        #endregion

        #region Chunk Trfr

#if CLUSTER_LAYER
        public override Chunck PerformStateTransferOperation(StateTxfrInfo info, int bucketId, string type)
        {
            if (info != null)
            {
                HashVector data = info.data;
                if (data != null && data.Count > 0)
                {
                    // Only the first non-null Chunck in the data is written and returned. The
                    // other entries are not processed in this call.
                    lock (data.SyncRoot)
                    {
                        IDictionaryEnumerator en = data.GetEnumerator();
                        while (en.MoveNext())
                        {
                            try
                            {
                                if (en.Value != null)
                                {

                                    Chunck chunck = en.Value as Chunck;
                                    if (chunck != null)
                                    {
                                        return WriteToFile(chunck, bucketId, type);
                                    }

                                }
                            }
                            catch (StateTransferException ex)
                            {
                                _cacheContext.NCacheLog.Error(" PerformStateTransferOperation", ex.ToString() ?? "");
                                throw ex;
                            }
                            catch (Exception e)
                            {
                                _cacheContext.NCacheLog.Error(" PerformStateTransferOperation", e.ToString() + " ");
                                throw e;
                            }
                        }
                    }


                }
            }
            return null;
        }

        private Chunck WriteToFile(Chunck chunck, int bucketId, string type)
        {
            string dataPath = null;
            if (chunck == null)
            {
                _cacheContext.NCacheLog.CriticalInfo("Returned chunck null");
                return null;
            }

            // Index metadata is registered before any file is written, so the index is known even
            // if the write fails.
            _objectManager.MetaDataMgr.RegisterIndexMetadata(chunck.IndexName, Path.Combine(chunck.IndexName, type), "",
                _cacheContext.IsStartedAsMirror, chunck.IsTaxonomy);

            try
            {
                _rwLock.AcquireWriterLock(-1);

                if (IndexDataPath != null)
                {
                    dataPath = Path.Combine(IndexDataPath, chunck.IndexName);
                }

                if (!string.IsNullOrEmpty(dataPath))
                {
                    // On PartitionedReplicas the files go under a subfolder named by type, which
                    // keeps main and replica copies apart.
                    if (_cacheContext.CacheTopology == CacheTopology.PartitionedReplicas)
                    {
                        dataPath = Path.Combine(dataPath, type);
                    }

                    if (!Directory.Exists(dataPath))
                    {
                        Directory.CreateDirectory(dataPath);
                    }

                    // Each bucket gets its own folder named "<index>-<bucketId>". Example: index
                    // "docs" with bucket 12 gives "docs-12".
                    string bucketIndex = chunck.IndexName + "-" + bucketId.ToString();
                    string bucketPath = Path.Combine(dataPath, bucketIndex);

                    if (!Directory.Exists(bucketPath))
                    {
                        Directory.CreateDirectory(bucketPath);
                    }

                    string finalPath = Path.Combine(bucketPath, chunck.FileName);
                    // The first chunk of a file arrives with no open stream, so any leftover file
                    // at that path is deleted first to avoid appending onto stale data.
                    if (_fileStream == null && File.Exists(finalPath))
                    {
                        File.Delete(finalPath);
                    }
                    if (_fileStream == null)
                    {
                        _fileStream = new FileStream(finalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        _fileStream.SetLength(0);
                    }
                    else if (_fileStream.Name != finalPath)
                    {
                        _fileStream.Close();
                        _fileStream.Dispose();

                        _fileStream = new FileStream(finalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        _fileStream.SetLength(0);
                    }

                    long length = 0;
                    if (chunck.Data != null)
                    {
                        // Chunks are always appended at the current end. Position reports the
                        // total bytes written so far, so the sender knows where to resume.
                        length = _fileStream.Length;
                        _fileStream.Seek(length, SeekOrigin.Begin);
                        _fileStream.Write(chunck.Data, 0, chunck.Data.Length);
                    }

                    chunck.Position = _fileStream.Length;

                }
            }
            finally
            {
                // The stream is closed only once the last chunk of a file is in, even when writing
                // throws. Until then it stays open across calls under the writer lock.
                if (chunck.FullyTransfered)
                {
                    chunck.FullyReceieved = true;
                    _fileStream?.Dispose();
                    _fileStream = null;

                }

                _rwLock.ReleaseWriterLock();
            }

            return chunck;
        }

        public override StateTxfrInfo GetData(int currentBucketId, Chunck lastReceivedchunck, Stream stream, Address receiveer, bool moveData)
        {
            if (_cacheContext.NCacheLog.IsInfoEnabled) _cacheContext?.NCacheLog?.Info("LuceneCacingModule(GetData)", $" Sending data for bucket {currentBucketId}");

            try
            {
                StateTransferManager transferManager = null;
                lock (_stateTransferManagers)
                {
                    // One transfer manager is kept per receiving node. It lives until the end of
                    // the transfer is signalled or that member leaves.
                    if (!_stateTransferManagers.TryGetValue(receiveer, out transferManager))
                    {
                        transferManager = new StateTransferManager(_objectManager, _cacheContext.NCacheLog, IndexDataPath, receiveer, moveData);
                        _stateTransferManagers.Add(receiveer, transferManager);
                    }
                }

                // Instance state goes first. Bucket data is sent only after the receiver has all
                // instances.
                if (!transferManager.InstancesTransfered)
                    return transferManager.TransferInstanes(stream);

                return transferManager.TransferData(currentBucketId, lastReceivedchunck, DistributionMgr.InstalledHashMap, stream);
            }
            catch (Exception e)
            {
                _cacheContext?.NCacheLog?.Error("GetData:", $"Sending Bucket {currentBucketId} causing {e.ToString()}");
                throw e;
            }
        }

        public override void SignalEndOfModuleStateTxfr(Address requestingNode)
        {
            base.SignalEndOfModuleStateTxfr(requestingNode);
            DisposeStateTransferManager(requestingNode);
        }

        private void DisposeStateTransferManager(Address requestingNode)
        {
            lock (_stateTransferManagers)
            {
                StateTransferManager manager = null;
                if (_stateTransferManagers.TryGetValue(requestingNode, out manager))
                {
                    manager.Dispose();
                    _stateTransferManagers.Remove(requestingNode);
                }
            }
        }
#endif

        public override bool OnMemberLeft(Address address, NodeIdentity identity)
        {
            base.OnMemberLeft(address, identity);
#if CLUSTER_LAYER
            DisposeStateTransferManager(address);
#endif
            return true;
        }

        #endregion

#if CLUSTER_LAYER
        public override void InstallState(StateTxfrInfo info)
        {
            if (info == null)
            {
                return;
            }

            HashVector data = info.data;
            if (data != null && data.Count > 0)
            {
                IDictionaryEnumerator en = data.GetEnumerator();
                while (en.MoveNext())
                {
                    try
                    {
                        if (en.Value != null)
                        {
                            byte[] bytes = en.Value as byte[];
                            if (bytes != null)
                            {
                                LuceneStateTransferInfo transfferObject = DeserializeStateInfo(bytes);
                                if (transfferObject != null)
                                {
                                    lock (_lock)
                                    {
                                        foreach (KeyValuePair<string, SurrogateObjectState> pair in transfferObject.ServerObjects)
                                        {
                                            if (pair.Value.IndexName != null)
                                            {
                                            var index = EstablishModuleState(pair.Value.IndexName, null);

                                            if (index != null)
                                            {
                                                MaintainModuleObject(pair.Key, index, pair.Value.InstanceType,
                                                    pair.Value.Analyzer as Analyzer);
                                            }
                                            }

                                            if (pair.Value.Type == SurrogateObjectStateType.Taxonomy)
                                            {
                                                EstablishModuleStateForTaxonomy(pair.Value.IndexName, pair.Key, (OpenMode)pair.Value.OpenMode);
                                            }
                                            else if (pair.Value.Type == SurrogateObjectStateType.Facet)
                                            {
                                                EstablishModuleStateForFacetsConfig(pair.Key, (FacetsConfig)pair.Value.FacetsConfig);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (StateTransferException ex)
                    {
                        _cacheContext?.NCacheLog.Error("Install State " + ex.ToString());
                        throw ex;
                    }
                    catch (Exception e)
                    {
                        _cacheContext?.NCacheLog.Error(Name + "Install State ", e.ToString());
                        throw e;
                    }
                }
                if (_cacheContext.NCacheLog.IsInfoEnabled) _cacheContext.NCacheLog.Info(Name + "LoggedOperation", "Logged Operation Received");
            }
        }

        public override void RemoveBucket(Address requestingNode, int bucketId, string type)
        {
            try
            {
                // Renewable surrogates are released before bucket data is removed.
                ReleaseRenewableSurrogates();
                lock (_stateTransferManagers)
                {
                    StateTransferManager manager = null;
                    if (_stateTransferManagers.TryGetValue(requestingNode, out manager))
                    {
                        manager.RemoveBucketData(bucketId,type);
                    }
                }
            }
            catch (Exception e)
            {
                _cacheContext.NCacheLog.CriticalInfo("Exception",e.ToString());
                throw e;
            }
        }

        public override void RemoveExtraBucket(int bucketId)
        {
            try
            {
                ReleaseRenewableSurrogates();
                
                    lock (_lock)
                    {
                        var indexdMetaData = _objectManager.MetaDataMgr.GetAllConfiguredIndexes();

                        if (indexdMetaData == null) return;

                        var indexEnumerator = indexdMetaData.GetEnumerator();

                        while (indexEnumerator.MoveNext())
                        {
                            Alachisoft.NCache.Common.Module.Dom.Index metadata = (Alachisoft.NCache.Common.Module.Dom.Index)indexEnumerator.Current;
                            // Only indexes whose metadata path contains "replica" have the extra
                            // bucket removed.
                            if (metadata.Path.Contains("replica"))
                            {
                                var writer = _objectManager.GetWriter(metadata.Name);
                                var indexTaxoWriter = _objectManager.GetTaxoWriter(metadata.Name);
                                if (indexTaxoWriter != null)
                                {
                                    indexTaxoWriter.DeleteBucketData(bucketId);
                                }
                                var indexPath = Path.Combine(IndexDataPath, metadata.Path, metadata.Name + "-" + bucketId.ToString()); //complete path

                                if (writer != null)
                                {
                                    // The bucket is closed in the directory before its data is
                                    // deleted from the writer.
                                    writer.SurrogateNCacheDirectory.CloseBucket(bucketId);
                                    writer.DeleteBucketData(bucketId, indexPath); 
                                }
                            }
                        }
                    }
                
            }
            catch (UnauthorizedAccessException unAuthEx)
            {
                 throw unAuthEx;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
#endif

        void RegisterChangelisteners()
        {
            if (!registered)
            {
                RegisterDataChangeListener();
                registered = true;
            }
        }

        public override List<byte[]> ProcessCommand(string clientID, List<byte[]> commandBuffer, Address destination)
        {
            RegisterChangelisteners();

            RPCCallInfo callInfo = GetCallInfo(commandBuffer);
            byte[] retVal = null;
            try
            {
                _cacheContext.ModulePerfStatsColl.IncrementRequestsPerSec();
                // A call may change an index: the counters (index size, documents) are read again at the next publish.
                CounterLatch.SetStatusBit(2, 0);

#if CLUSTER_LAYER
                Address replicaAddress;
                //Check for partial operation
                var result = HandlePartialOperation(destination, callInfo.OperationExecutionContext,
                    clientID, commandBuffer, callInfo.TargetType, out replicaAddress);

                // Forwarding to the replica also needs a resolved replica address. Otherwise the
                // call falls through and runs locally.
                if (result == PartialOperationResult.OperationForwardedToReplica && replicaAddress != null)
                {
                    return ExecuteProxyCommand(replicaAddress, clientID, commandBuffer);
                }
                else if (result == PartialOperationResult.OperationForwardedToTarget)
                {
                    return ExecuteProxyCommand(destination, clientID, commandBuffer);
                }
                else if (result == PartialOperationResult.OperationIgnored)
                {
                    // An ignored operation returns an empty list rather than a one-element list
                    // holding null.
                    return new List<byte[]>();
                }
#endif
                    object[] args = null;
                    SurrogateResponse surrogateResponse = null;

                    switch (callInfo.TargetType)
                    {
                        case TargetType.ObjectCreation:
                            retVal = ExecuteConstructor(clientID, callInfo.ObjectUID,
                                callInfo.Target, callInfo.Arguments as object[], commandBuffer[0]);

                            // Only a node that is not a mirror replicates. Mirrors receive
                            // operations and must never send them back out.
                            if (!_cacheContext.IsStartedAsMirror)
                            {
                                var operationContext = new ModuleOperationContext
                                {
                                    Operation =
                                        new LuceneReplicateOperation(clientID, commandBuffer[0],
                                            OperationType.ObjectCreation)
                                };
                                ReplicateOperation(operationContext);
                            }

                            break;

                        case TargetType.ObjectInstanceCall:
                            args = FetchArguments(callInfo.Arguments as object[]);

                            if (callInfo.StaticCall)
                            {
                                surrogateResponse = _objectManager.InvokeStaticMethod(callInfo.Target,
                                    callInfo.Overload, args, callInfo.StaticType, clientID);
                                // Static and instance calls replicate only when the surrogate
                                // marks its response as needing it. Constructors always replicate.
                                if (!_cacheContext.IsStartedAsMirror && surrogateResponse.ReplicateOperation)
                                {
                                    var operationContext = new ModuleOperationContext
                                    {
                                        Operation =
                                            new LuceneReplicateOperation(clientID, commandBuffer[0],
                                                OperationType.StaticMethod){}
                                    };
                                    ReplicateOperation(operationContext);
                                }
                            }
                            else
                            {
                                var surrogate = _objectManager.GetInstance(callInfo.ObjectUID, callInfo.Target);
                                var writer = surrogate as SurrogateIndexWriter;
                                if (writer != null)
                                {
                                    // Some writer overloads need the analyzer stored for this
                                    // writer. It is added as an extra trailing argument so that
                                    // the surrogate sees the full signature.
                                    if (writer.NeedToAttachAnalyzer(callInfo.Target, callInfo.Overload))
                                    {
                                        Array.Resize(ref args, args.Length + 1);
                                        args[args.Length - 1] = _objectManager.GetWriterAnalyzer(callInfo.ObjectUID);
                                    }
                                }

                                // The context is built before the call because InvokeMethod
                                // receives it. The same context is then the one replicated.
                                var operationContext = new ModuleOperationContext
                                {
                                    Operation =
                                        new LuceneReplicateOperation(clientID, commandBuffer[0],
                                            OperationType.ObjectinstanceCall)
                                };
                                surrogateResponse = surrogate.InvokeMethod(callInfo.Target, callInfo.Overload, args,
                                    operationContext);
                                if (!_cacheContext.IsStartedAsMirror && surrogateResponse.ReplicateOperation)
                                {
                                    ReplicateOperation(operationContext);
                                }
                            }

                            retVal = SerializeResponse(ProcessSurrogateResponse(surrogateResponse, callInfo.ObjectUID,
                                clientID));

                            break;

                        case TargetType.PropertyGetter:
                            surrogateResponse =
                                _objectManager.GetInstance(callInfo.ObjectUID, callInfo.Target)
                                    .InvokePropertyGetter(callInfo.Target);
                            retVal = SerializeResponse(ProcessSurrogateResponse(surrogateResponse, callInfo.ObjectUID,
                                clientID));
                            break;

                        case TargetType.PropertySetter:

                            surrogateResponse =
                                _objectManager.GetInstance(callInfo.ObjectUID, callInfo.Target)
                                    .InvokePropertySetter(callInfo.Target, UnwrapArgument(callInfo.Arguments));
                            retVal = SerializeResponse(ProcessSurrogateResponse(surrogateResponse, callInfo.ObjectUID,
                                clientID));
                            break;
                    }
            }
            catch (ObjectNotInitializedException oniEx)
            {
                retVal = HandleObjectNotInitializedException(oniEx, callInfo, clientID);
            }
            catch (Exception operationPerformanceException)
            {
                retVal = SerializeResponse(operationPerformanceException);
            }
            return new List<byte[]>() { retVal };
        }

        private byte[] HandleObjectNotInitializedException(ObjectNotInitializedException obni, RPCCallInfo call, string clientID)
        {
            byte[] retVal = null;

            if (call.Target.Contains("Dispose"))
            {
                retVal = SerializeResponse(call.ObjectUID);
            }
            else
            {
                retVal = SerializeResponse(obni);
            }
            return retVal;
        }

        public override void ProcessInternalCommand(string clientID, object[] args)
        {
            object[] operationArgs = null;
            // The internal args layout is: overload, target, object UID, two method arguments, and
            // the operation context.
            int overload = Convert.ToInt32(args[0]);
            string target = args[1].ToString();
            string objectUID = args[2].ToString();
            operationArgs = new object[] { args[3], args[4] };
            try
            {
                var surrogate = _objectManager.GetInstance(objectUID, target);
                var writer = surrogate as SurrogateIndexWriter;
                if (writer != null)
                {
                    if (writer.NeedToAttachAnalyzer(target, overload))
                    {
                        Array.Resize(ref operationArgs, operationArgs.Length + 1);
                        operationArgs[operationArgs.Length - 1] = _objectManager.GetWriterAnalyzer(objectUID);
                    }
                }
                surrogate.InvokeMethod(target, overload, operationArgs, args[5] as ModuleOperationContext);
            }
            catch (ObjectNotInitializedException oniEx)
            {
                // A missing object is ignored when its client is gone, or when the call is a
                // Dispose.
                if (_objectManager.ClientExist(clientID))
                {
                    if (!target.Contains("Dispose"))
                        throw oniEx;
                }
            }
        }

#if CLUSTER_LAYER
        private PartialOperationResult HandlePartialOperation(Address destination,
            ExecutionContext operationExecutionContext, string clientID, List<byte[]> commandBuffer, TargetType targetType, out Address replicaAddress)
        {
            PartialOperationResult executionResult = PartialOperationResult.Success;
            replicaAddress = null;

            // Replicated caches skip every routing check, so each node runs the call locally; so does
            // a local cache, whose one node holds everything.
            if (_cacheContext.CacheTopology != CacheTopology.Replicated && _cacheContext.CacheTopology != CacheTopology.Local)
            {
                // With no execution context the call cannot say whether partial results are
                // allowed, so only a fully running cluster may serve it.
                if (operationExecutionContext == null)
                {
                    if (!IsClusterFullyRunning())
                        throw new ConfigurationException("Cluster is not fully running. Set 'AllowPartialResults' to identify the behaviour of operations when cluster is partial.");
                }
                else
                {
                    if (IsProxyCommand(destination))
                    {
                        // The destination is a different node that is still running, so the
                        // command is passed to it unchanged.
                        if (_cacheContext.Servers.Contains(destination))
                            return PartialOperationResult.OperationForwardedToTarget;
                        else
                        {
                            if (_cacheContext.CacheTopology == CacheTopology.PartitionedReplicas)
                            {
                                // A ReadSingle call that is not a constructor cannot be sent to a
                                // replica. Every other call may go to the replica of the stopped
                                // destination.
                                if (AllowOperation(operationExecutionContext.OperationType, targetType))
                                {
                                    if (ReplicationMgr != null) replicaAddress = ReplicationMgr.GetReplicaNode(destination);

                                    if (replicaAddress != null && _cacheContext.Servers.Contains(replicaAddress))
                                        return PartialOperationResult.OperationForwardedToReplica;
                                    else
                                        throw new MemberIsStoppedException("Target server " + destination.IpAddress.ToString() + " is not running.");
                                }
                                else
                                {
                                    throw new Exception(String.Format("Server {0} is down. Failed to execute the operation.", destination.IpAddress));
                                }
                            }
                            else
                            {
                                // Outside PartitionedReplicas there is no replica to fall back to,
                                // so a stopped destination always throws. Only the exception type
                                // depends on the operation type.
                                if(operationExecutionContext.OperationType == ModuleOperationType.ReadSingle && targetType != TargetType.ObjectCreation)
                                    throw new Exception(String.Format("Server {0} is down. Failed to execute the operation.", destination.IpAddress));
                                else
                                    throw new MemberIsStoppedException("Target server "+ destination.IpAddress.ToString()+ " is not running.");

                            }
                        }

                    }
                    else if (!IsClusterFullyRunning(operationExecutionContext.OperationType))
                    {
                        // A partial cluster still accepts WriteSingle when partial results are
                        // allowed. It also accepts a ReadSingle constructor and any other
                        // operation type.
                        if (operationExecutionContext.OperationType == ModuleOperationType.WriteSingle && !operationExecutionContext.AllowPartialResult)
                            throw new Exception("Partial results not enabled, therefore all nodes must be running OR enable partial results.");
                        else if (operationExecutionContext.OperationType == ModuleOperationType.ReadSingle && targetType != TargetType.ObjectCreation)
                            throw new Exception("Cluster is partially running. Failed to execute the operation.");
                    }

                }
            }

            return executionResult;
        }

        private Address HandleReplicaOperation(Address destination, ExecutionContext executionContext, TargetType targetType)
        {
            if (_cacheContext.Servers.Contains(destination))
                return destination;

            if (IsProxyCommand(destination))
            {
                if (AllowOperation(executionContext.OperationType, targetType))
                {
                    Address actual = destination;
                    if (ReplicationMgr != null) destination = ReplicationMgr.GetReplicaNode(destination);
                    if (destination != null && !_cacheContext.Servers.Contains(destination) &&
                        !executionContext.AllowPartialResult)
                        throw new Exception(String.Format("Fail to execute operation. Server {0} and its replica are unavialable.", actual));
                }
                else
                {
                    throw new Exception(String.Format("Server {0} is down and its replica is Read_only ", destination.IpAddress));
                  
                }
                
            }
            return destination;
        }

        private bool AllowOperation(ModuleOperationType operationType, TargetType targetificationType)
        {
            // A non-constructor ReadSingle cannot be redirected to a replica. Every other
            // operation can.
            if (ModuleOperationType.ReadSingle == operationType &&
                targetificationType != TargetType.ObjectCreation)
                return false;

            return true;
        }

        private bool IsProxyCommand(Address destination)
        {
            if(!destination.Equals(_cacheContext.ClusterInfo.LocalAddress))
                return true;

            return false;
        }

        /// <summary>
        /// perform different task depending upon operation type
        /// </summary>
        private bool IsClusterFullyRunning(ModuleOperationType operationType = ModuleOperationType.WriteSingle)
        {
            var permanentAddress = DistributionMgr.GetPermanentAddress();

            if (_cacheContext.CacheTopology == CacheTopology.PartitionedReplicas)
            {
                switch (operationType)
                {
                    case ModuleOperationType.WriteSingle:
                    {
                        // For WriteSingle on PartitionedReplicas, the cluster counts as partial
                        // when permanent members exceed half the running servers by more than one.
                        // Example: 4 permanent, 6 servers gives 4 - 3 = 1, so it still counts as
                        // fully running.
                        if (((_cacheContext.CachingModule.DistributionMgr.PermanentMembers.Count)
                             - (_cacheContext.Servers.Count / 2)) > 1)
                            return false;
                        break;
                    }
                    case ModuleOperationType.ReadSingle:
                    {
                        // For ReadSingle the rule is stricter: any excess of permanent members
                        // over half the running servers counts as partial. Example: 4 permanent, 6
                        // servers gives 4 > 3, which returns false.
                        if ((_cacheContext.CachingModule.DistributionMgr.PermanentMembers.Count) > (_cacheContext.Servers.Count / 2))
                            return false;
                        break;
                    }
                }

            }

            // On Partitioned, every permanent member must be running. Replicated never reaches a
            // check and always returns true.
            if (_cacheContext.CacheTopology == CacheTopology.Partitioned && _cacheContext.CachingModule.DistributionMgr.PermanentMembers.Count > _cacheContext.Servers.Count)
                return false;

            return true;
        }
#endif

        #region Replication related methods

        public override void ReplicateOperation(ModuleOperationContext operationContext)
        {
            // Only PartitionedReplicas sends operations to a replica node. Other topologies
            // replicate nothing.
#if CLUSTER_LAYER
            if (_cacheContext.CacheTopology == CacheTopology.PartitionedReplicas)
            {
                byte[] data = SerializeClusterOperation((operationContext.Operation as LuceneReplicateOperation));
                ModuleOperationContext replicationContext = new ModuleOperationContext();
                // The outgoing context is marked as replication, and the original context is not
                // sent along.
                replicationContext.IsReplicationOperation = true;
                ReplicationMgr.ReplicateOperations(ModuleUtil.LUCENE_MODULE_NAME, data,
                    replicationContext);
            }
#endif
        }
        #endregion

        #region Surrogate operations

       byte[] ExecuteConstructor(string clientID, string objectUID, string target, object[] arguments, byte[] callinfo)
        {
            object[] args = FetchArguments(arguments);
            _objectManager.CreateInstance(clientID, objectUID, target, args, callinfo);
            return SerializeResponse(true);
        }
        

        /// <summary>
        /// Arguments that are SurrogateIdentifier are swapped for the server object they name. All
        /// other arguments are passed as they are.
        /// </summary>
        private object[] FetchArguments(object[] arguments)
        {
            // A null arguments array throws here.
            object[] args = new object[arguments.Length];
            int i = 0;
            foreach (object argument in arguments)
            {
                args[i] = UnwrapArgument(argument);
                i++;
            }
            return args;
        }
        private RPCCallInfo GetCallInfo(List<byte[]> commandBuffer)
        {
            RPCCallInfo callInfo = null;
            using (Stream stream = new MemoryStream(commandBuffer[0]))
            {
                callInfo = CompactBinaryFormatter.Deserialize(stream, "", _binder) as RPCCallInfo;
            }
            return callInfo;
        }
        private LuceneReplicateOperation DeserializeClusterOperation(byte[] operationBytes)
        {
            LuceneReplicateOperation luceneOperation = null;

            using (Stream stream = new MemoryStream(operationBytes))
            {
                luceneOperation = CompactBinaryFormatter.Deserialize(stream, "", null) as LuceneReplicateOperation;
            }
            return luceneOperation;
        }
        private LuceneStateTransferInfo DeserializeStateInfo(byte[] stateInfo)
        {
            LuceneStateTransferInfo transferInfo = null;

            using (Stream stream = new MemoryStream(stateInfo))
            {
                transferInfo = CompactBinaryFormatter.Deserialize(stream, "", null) as LuceneStateTransferInfo;
            }
            return transferInfo;
        }
       private byte[] SerializeClusterOperation(object operation)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                CompactBinaryFormatter.Serialize(stream, operation, "");
                return stream.ToArray();
            }
        }

        void MaintainModuleObject(string objectUID, Index index, string instanceType,
            Analyzer analyzer = null)
        {
            if (_objectManager != null)
            {
                if (index != null)
                {
                    if (instanceType.Contains("NCacheDirectory"))
                    {
                        _objectManager.AddInstance(objectUID, index.Directory);
                    }

                    if (instanceType.Contains("IndexWriter"))
                    {
                        _objectManager.AddInstance(objectUID, index.Writer);

                        if (analyzer != null)
                        {
                            _objectManager.AddWriterAnalyzer(objectUID, analyzer);
                        }
                    }

                }
            }
        }


        private Index EstablishModuleState(string indexName, Analyzer analyzer)
        {
            if (_cacheContext.NCacheLog.IsInfoEnabled)
                _cacheContext.NCacheLog.Info(
                    "Establishing Module State:  Index Name : " + indexName);

            return _objectManager.CreateTransferedIndex(indexName, analyzer);
        }

        private byte[] SerializeResponse(object response)
        {
            return CompactBinaryFormatter.ToByteBuffer(response, "");
        }

        private object UnwrapArgument(object argument)
        {
            object arg = argument;
            if (arg is SurrogateIdentifier)
            {
                arg = _objectManager.GetInstance(((SurrogateIdentifier)arg).ObjectUID, "UnwrapArgument");
            }

            return arg;
        }


        private object ProcessSurrogateResponse(SurrogateResponse response, string objectUID,
            string clientID)
        {
            // Disposal is done before any new surrogate is registered.
            if (response.Dispose)
                _objectManager.DipsoseInstance(objectUID);

            // A newly returned server object is tied to the client so it is released when the
            // client disconnects. The client only receives its surrogate ID.
            if (response.Success && response.IsSurrogateObject)
            {
                ServerSurrogateObject serverObject = response.Response as ServerSurrogateObject;
                _objectManager.AddClientObject(clientID, serverObject.ObjectUID);
                _objectManager.AddInstance(serverObject.ObjectUID, serverObject);
                response.Response = ((IIdentifiableSurrogate)response.Response).GetSurrogateId();
            }
            return response.Response;
        }

        #endregion

        #region Distribution Methods

        public override Address GetTargetNode(string key)
        {
            return DistributionMgr.SelectNode(key, "");
        }

        public override int GetBucketId(string key)
        {
            return DistributionMgr.GetBucketId(key);
        }

        protected override void GetBucketStats(ref BucketStatistics bucketStatistics, int bucketId)
        {
            long bucketSize = 0;

            if (_objectManager.MetaDataMgr == null)
            {
                return;
            }

            var indexMetaData = _objectManager.MetaDataMgr.GetAllConfiguredIndexes();

            if (indexMetaData == null) return;
            for (int i = 0; i < indexMetaData.Length; i++)
            {
                // Bucket statistics report the document count of each index writer for both Count
                // and DataSize. They are not a byte size.
                var indexInstances = _objectManager.IndexMgr.GetIndex(indexMetaData[i].Name, null, true, _cacheContext.IsStartedAsMirror);
                if (indexInstances.Writer != null)
                {
                    bucketSize += indexInstances.Writer.GetNumDocs(bucketId, false);
                }
            }
            bucketStatistics.Count = bucketSize;
            bucketStatistics.DataSize = bucketSize;
        }

        #endregion

        public override void UpdateModuleCounters()
        {
            // The method waits for the Running bit (8) on the status latch, then returns at once if the
            // counter latch has no bit 2. Counters load only while that bit is set.
            _statusLatch.WaitForAny(8);
            if (!CounterLatch.IsAnyBitsSet(2))
                return;

            if (_objectManager.MetaDataMgr != null)
            {
                if (perfCounterManager == null)
                {
                    perfCounterManager = new PerfCounterManager(_cacheContext, _objectManager);
                }
                    perfCounterManager.LoadLuceneCounters();
                CounterLatch.SetStatusBit(1, 2);
            }
        }

        #region PerfCounter Management
        public override void OnStateTransferCompleted()
        {
            base.OnStateTransferCompleted();
            LoadModuleCounters();
        }
        public override void LoadModuleCounters()
        {
            Task.Run(() =>
            {
                try
                {
                    _statusLatch.WaitForAny(8);

                        // Counters load on a background task after a fixed 3000 ms delay. Failures
                        // are only logged, so state transfer completion never fails on counters.
                        Thread.Sleep(3000);
                        perfCounterManager.LoadLuceneCounters();
                        SetBucketCounters();

                }
                catch (Exception e)
                {
                    _cacheContext.NCacheLog.CriticalInfo("LuceneCachingModule.LoadModuleCounters", e.Message);
                }
            });
        }

        #endregion
    }
}
