/*
 * Runs one cache in the hosting service. The constructor only builds a CacheRuntimeContext that
 * every part of this partial class shares. Start, under a mutex, makes the logger, the counters
 * and the topology from the configuration, then starts the services that sit on that topology;
 * Dispose stops them again and closes the log. Each operation checks its key and that the cache is
 * running, calls the topology in _context.CacheImpl, turns failure codes into
 * OperationFailedException, and then tells the bridge and dataset tracking. The topology reports
 * changes back through ICacheEventsListener, which raises the public events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Alachisoft.NCache.Caching.AutoExpiration;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Caching.CacheSynchronization;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Locking;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// A cache as the service hosts it: made from its definition in the configuration, started,
    /// used through its operations, and stopped. The topology below does the work; this object
    /// checks the calls, shapes what comes back and raises the cache's events.
    /// </summary>
    public partial class Cache : IDisposable, ICacheEventsListener
    {
        /// <summary>The error code of an add whose key is taken.</summary>
        private const int KeyExistsErrorCode = 80002;

        /// <summary>
        /// Shared by every cache in the process and only changed through Interlocked.Increment in
        /// NewLockId, so two lock ids made in the same tick still differ.
        /// </summary>
        private static long _lockIdCounter;

        /// <summary>
        /// CacheRoot points back at this cache; the other parts of the class keep their services
        /// here (CacheImpl, DsMgr, CRMgr, DataPersistenceStore, NCacheLog and so on).
        /// </summary>
        private readonly CacheRuntimeContext _context;
        /// <summary>
        /// Not readonly: ApplyHotConfiguration writes Log, CleanInterval and Storage.Size into it
        /// while the cache runs.
        /// </summary>
        private CacheServerConfig _configuration;
        /// <summary>
        /// Written only under _startStopMutex but read without it by CheckRunning and IsRunning,
        /// hence volatile.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Serializes Start and Dispose, so the build-up and tear-down of the services never
        /// overlap.
        /// </summary>
        private readonly object _startStopMutex = new object();
        /// <summary>
        /// Keyed by client id and guarded by locking the dictionary itself, both in the connect and
        /// disconnect handlers and in ConnectedClients.
        /// </summary>
        private readonly Dictionary<string, ClientInfo> _connectedClients = new Dictionary<string, ClientInfo>();
        private readonly IDataFormatService _socketServerDataService;

        /// <summary>Raised, for any cache of the process, once a cache has started.</summary>
        public static event CacheStartedCallback OnCacheStarted;

        /// <summary>Raised when the cache begins to stop, on the thread that stops it.</summary>
        public event CacheStoppedCallback CacheStopped;

        /// <summary>
        /// The four item and cache events are raised only from the ICacheEventsListener methods
        /// below, when the topology reports a change.
        /// </summary>
        public event ItemAddedCallback ItemAdded;

        public event ItemUpdatedCallback ItemUpdated;

        public event ItemRemovedCallback ItemRemoved;

        public event CacheClearedCallback CacheCleared;

        /// <summary>
        /// Starts nothing: until Start runs, every operation that calls CheckRunning throws, and
        /// NCacheLog is still null.
        /// </summary>
        public Cache(CacheServerConfig configuration)
        {
            _configuration = configuration;
            _context = new CacheRuntimeContext();
            _context.CacheRoot = this;
            _socketServerDataService = new BinaryDataFormatService(_context);
        }

        /// <summary>The cache of the given name from a configuration file such as <c>config.ncconf</c>.</summary>
        public static Cache CreateFromConfigFile(string path, string cacheName)
        {
            return CreateFromConfig(CacheServerConfig.LoadFile(path), cacheName);
        }

        /// <summary>The cache of the given name from a configuration document.</summary>
        public static Cache CreateFromConfigString(string xml, string cacheName)
        {
            return CreateFromConfig(CacheServerConfig.Load(xml), cacheName);
        }

        /// <summary>
        /// The name is matched ignoring case, so "MyCache" finds a config named "mycache"; the
        /// first match wins, and an empty array throws the ConfigurationException.
        /// </summary>
        private static Cache CreateFromConfig(CacheServerConfig[] configs, string cacheName)
        {
            foreach (CacheServerConfig config in configs)
            {
                if (string.Equals(config.Name, cacheName, StringComparison.OrdinalIgnoreCase))
                    return new Cache(config);
            }
            throw new ConfigurationException("Cache '" + cacheName + "' is not registered in the configuration.");
        }

        public string Name
        {
            get { return _configuration.Name; }
        }

        public CacheServerConfig Configuration
        {
            get { return _configuration; }
        }

        public CacheRuntimeContext Context
        {
            get { return _context; }
        }

        public bool IsRunning
        {
            get { return _isRunning; }
        }

        /// <summary>
        /// Count, Size and Statistics throw before Start and after Dispose, unlike Name,
        /// Configuration and IsRunning, which read fields only.
        /// </summary>
        public long Count
        {
            get { CheckRunning(); return _context.CacheImpl.Count; }
        }

        /// <summary>The bytes the items take.</summary>
        public long Size
        {
            get { CheckRunning(); return _context.CacheImpl.Size; }
        }

        public CacheStatistics Statistics
        {
            get { CheckRunning(); return _context.CacheImpl.Statistics; }
        }

        /// <summary>Gives values out in the form the socket server's clients take them.</summary>
        public IDataFormatService SocketServerDataService
        {
            get { return _socketServerDataService; }
        }

        #region Start and stop

        /// <summary>Builds the topology the configuration names and starts it.</summary>
        public void Start()
        {
            lock (_startStopMutex)
            {
                // A second Start on a running cache returns at once and raises OnCacheStarted no
                // second time.
                if (_isRunning)
                    return;

                _context.InProc = _configuration.InProc;
                _context.SerializationContext = Name;

                // Made first, so that each later step, including a failing one, has a log; Dispose
                // flushes and closes it last.
                NCacheLogger logger = new NCacheLogger();
                logger.Initialize(LogProperties(_configuration.Log), null, Name, false, _configuration.InProc);
                _context.NCacheLog = logger;

                // The counters come before the topology; Dispose frees them only after the
                // topology is disposed.
                InitializePerfCounters();
                // Outside the try: if the topology can't be built, the exception leaves Start with
                // _isRunning still false.
                _context.CacheImpl = CreateTopology(CacheProperties(_configuration));
                try
                {
                    _context.ExpiryMgr.Start();
                    StartPersistence();
                    StartDatasourceMgr();
                    StartCustomDependencyProviders();
                    StartBridgeReplicator();
                    StartModules();
                    // Set before StartDatasetSync, so that step runs on a cache already counted as
                    // running, and if it fails the catch below still tears everything down.
                    _isRunning = true;
                    StartDatasetSync();
                }
                catch (Exception e)
                {
                    // A cache that can't start leaves the cluster it joined: Dispose, taking it as running, stops all Start started.
                    logger.Error("Cache.Start", "cache '" + Name + "' could not start: " + e);
                    // Dispose returns at once unless the cache counts as running, so this flag
                    // lets it stop every service started above; it clears the flag again, and the
                    // bare throw rethrows the original exception.
                    _isRunning = true;
                    Dispose();
                    throw;
                }

                logger.CriticalInfo("Cache.Start", "cache '" + Name + "' started.");
                // Outside the try: StartLoader logs its own failures, so a loader that can't start
                // never undoes a started cache.
                StartLoader();
            }

            // Raised after the lock is released, so a slow handler does not hold up another
            // thread's Start or Stop.
            CacheStartedCallback started = OnCacheStarted;
            if (started != null)
                started(Name);
        }

        public void Stop()
        {
            Dispose();
        }

        public void Dispose()
        {
            lock (_startStopMutex)
            {
                // Makes Dispose safe to call twice, or on a cache that never started.
                if (!_isRunning)
                    return;

                // Raised while the cache still counts as running, so handlers can still call
                // operations; a handler's exception is logged and the shutdown carries on.
                CacheStoppedCallback stopped = CacheStopped;
                if (stopped != null)
                {
                    try { stopped(Name, new EventContext()); }
                    catch (Exception e) { _context.NCacheLog.Error("Cache.Dispose", e.ToString()); }
                }

                // Cleared before any service stops, so calls arriving during the shutdown fail in
                // CheckRunning instead of reaching a half-stopped topology.
                _isRunning = false;
                // The loader goes first because it writes into the cache.
                StopLoader();
                // The buckets this member still takes stop coming before its persistence store stops.
                _context.CacheImpl.StopServices();
                StopPersistence();
                StopDatasourceMgr();
                StopCustomDependencyProviders();
                StopBridgeReplicator();
                StopModules();
                // Only the client-cache topology makes a SyncManager, so it is often null here.
                _context.SyncManager?.Dispose();
                StopDatasetSync();
                // The topology is disposed after every service that works on it has stopped.
                _context.CacheImpl.Dispose();
                DisposePerfCounters();
                // The log goes last so that failures in the steps above can still be written; the
                // cast assumes the NCacheLogger that Start set.
                _context.NCacheLog.CriticalInfo("Cache.Dispose", "cache '" + Name + "' stopped.");
                _context.NCacheLog.Flush();
                ((NCacheLogger)_context.NCacheLog).Close();
            }
        }

        /// <summary>
        /// Takes the settings a running cache changes in place: the log's levels here, the size,
        /// clean-up interval and eviction in each layer down to the store; the items stay.
        /// </summary>
        public void ApplyHotConfiguration(HotConfig hotConfig)
        {
            // Changes the stored configuration as well, so the new values are what Configuration
            // reports afterwards.
            CheckRunning();
            _configuration.Log = hotConfig.Log;
            _configuration.CleanInterval = hotConfig.CleanInterval;
            // The hot value is in bytes and the stored size in MB, truncated: 1,610,612,736 bytes
            // gives 1536; 1,500,000 gives 1; anything under 1,048,576 gives 0.
            _configuration.Storage.Size = hotConfig.CacheMaxSize / (1024 * 1024);
            ((NCacheLogger)_context.NCacheLog).SetLevels(LogProperties(hotConfig.Log));
            // The topology passes the new settings down through its own layers; the items stay in
            // place.
            _context.CacheImpl.ApplyHotConfiguration(hotConfig);
        }

        /// <summary>
        /// The properties the topologies are made from: the cache's own, with its cache class
        /// under <c>cache-classes</c>.
        /// </summary>
        private static Hashtable CacheProperties(CacheServerConfig config)
        {
            // For a cache "demo" of topology "local" this yields name=demo, class=demo and
            // cache-classes={demo:{id=demo, type=local, clean-interval, storage={class=T,
            // T={max-size}}}}, where T is the storage type; CreateTopology finds the class again
            // through cache-classes[class].
            Hashtable heap = new Hashtable();
            heap["max-size"] = config.Storage.Size;

            Hashtable storage = new Hashtable();
            storage["class"] = config.Storage.Type;
            storage[config.Storage.Type] = heap;

            Hashtable cacheClass = new Hashtable();
            cacheClass["id"] = config.Name;
            cacheClass["type"] = config.Topology;
            cacheClass["clean-interval"] = config.CleanInterval;
            cacheClass["storage"] = storage;

            Hashtable cacheClasses = new Hashtable();
            cacheClasses[config.Name] = cacheClass;

            Hashtable properties = new Hashtable();
            properties["name"] = config.Name;
            properties["class"] = config.Name;
            properties["cache-classes"] = cacheClasses;
            return properties;
        }

        private static Hashtable LogProperties(Log log)
        {
            Hashtable properties = new Hashtable();
            properties["enabled"] = log.Enabled;
            properties["trace-errors"] = log.TraceErrors;
            properties["trace-warnings"] = log.TraceWarnings;
            properties["trace-notices"] = log.TraceNotices;
            properties["trace-debug"] = log.TraceDebug;
            // A null or empty path leaves the key out of the table instead of storing an empty
            // value.
            if (!string.IsNullOrEmpty(log.LogPath))
                properties["log-path"] = log.LogPath;
            return properties;
        }

        private CacheBase CreateTopology(IDictionary properties)
        {
            IDictionary cacheClasses = (IDictionary)properties["cache-classes"];
            IDictionary cacheClass = (IDictionary)cacheClasses[properties["class"]];
            // Lowered, so "Local" and "LOCAL" both match the cases below; a missing type becomes
            // an empty string and ends in the default branch.
            string type = Convert.ToString(cacheClass["type"]).ToLowerInvariant();

            switch (type)
            {
                case "local-cache":
                case "local":
                    // A configured persistence store swaps in the persistence-aware local store;
                    // otherwise a plain indexed local store is used.
                    IndexedLocalCache store = _configuration.DataPersistence != null
                        ? CreatePersistenceLocalCache(cacheClasses, cacheClass)
                        : new IndexedLocalCache(cacheClasses, null, cacheClass, null, _context);
                    return new LocalCacheImpl(store, this, _context);
                case "client-cache":
                    ClientCache clientCache = new ClientCache(false, null);
                    // The only branch that makes a SyncManager, which Dispose disposes.
                    _context.SyncManager = new CacheSyncManager(_context);
                    clientCache.Attach(new IndexedLocalCache(cacheClasses, null, cacheClass, null, _context), this, _context);
                    return clientCache;
                case "partitioned-replica":
                    // Made before the topology so the store is already in the context when the
                    // topology is built.
                    CreateClusteredPersistenceStore(type);
                    PartitionOfReplicasServerCache partitions = new PartitionOfReplicasServerCache(cacheClasses, cacheClass, this, _context, null, false);
                    // The buckets the join's state transfer takes make their persisters with the cache as their observer.
                    _context.CacheImpl = partitions;
                    // Joining happens inside construction, after CacheImpl is set; Start then
                    // assigns the same object to CacheImpl again.
                    partitions.JoinCluster();
                    return partitions;
                default:
                    // Start lets this exception out before any service has started.
                    throw new ConfigurationException("Cache topology '" + type + "' is not available on this node.");
            }
        }

        #endregion

        #region Operations

        /// <returns>The version of the item added.</returns>
        public ulong Add(object key, object value, ExpirationHint expiryHint, object syncDependency, object evictionHint,
            string group, string subGroup, Hashtable queryInfo, BitSet flag, string providerName, string resyncProviderName,
            OperationContext operationContext, object notification, string typeName, object bridgeOperationTime)
        {
            // The key is checked first, so a null key gives ArgumentNullException even on a
            // stopped cache.
            CheckKey(key);
            CheckRunning();
            CacheEntry entry = NewEntry(value, expiryHint, flag);
            entry.ObjectType = typeName;

            CacheAddResult result = _context.CacheImpl.Add(key, entry, true, operationContext);
            // Only these three results throw; every other result falls through as success.
            switch (result)
            {
                case CacheAddResult.KeyExists:
                    // The distinct code lets callers tell a taken key apart from other failures.
                    throw new OperationFailedException(KeyExistsErrorCode, "The specified key already exists.");
                case CacheAddResult.NeedsEviction:
                    throw new OperationFailedException("The cache is full and not enough items could be evicted.");
                case CacheAddResult.Failure:
                    throw new OperationFailedException("Generic operation failure; not enough information is available.");
            }
            // Reached only once the store has succeeded: the bridge, the sync dependency and
            // dataset tracking are told in this order, and an exception above skips all three.
            ReplicateToBridge(BridgeOpCodes.Insert, key, entry);
            AddSyncDependency(key, syncDependency, operationContext);
            DatasetKeyAdded(key, typeName, operationContext);
            // The entry's Version as it stands after the topology's Add.
            return entry.Version;
        }

        /// <summary>A client cache's copy written through it is dropped, as a copy read through is, when the item behind changes.</summary>
        private void AddSyncDependency(object key, object syncDependency, OperationContext operationContext)
        {
            // Only a CacheSyncDependency is registered; null or any other object is ignored.
            CacheSyncDependency sync = syncDependency as CacheSyncDependency;
            if (sync != null)
                _context.CacheImpl.Add(key, sync, operationContext);
        }

        /// <returns>The version of the item now stored.</returns>
        public ulong Insert(object key, object value, ExpirationHint expiryHint, object syncDependency, object evictionHint,
            string group, string subGroup, Hashtable queryInfo, BitSet flag, object lockId, ulong version,
            LockAccessType accessType, string providerName, string resyncProviderName, OperationContext operationContext,
            object notification, string typeName)
        {
            // CheckRunning happens in the private overload, so the entry is built before the
            // running check.
            CheckKey(key);
            CacheEntry entry = NewEntry(value, expiryHint, flag);
            entry.ObjectType = typeName;
            ulong stored = Insert(key, entry, lockId, version, accessType, operationContext);
            AddSyncDependency(key, syncDependency, operationContext);
            return stored;
        }

        /// <summary>Stores a whole entry, as it is, over whatever the key held.</summary>
        public void Insert(object key, CacheEntry entry, OperationContext operationContext)
        {
            CheckKey(key);
            // With the async flag the caller returns at once and a failure is only logged; the
            // entry is stored ignoring locks, with version 0.
            RunMaybeAsync(operationContext, "Cache.Insert",
                delegate { Insert(key, entry, null, 0, LockAccessType.IGNORE_LOCK, operationContext); });
        }

        private ulong Insert(object key, CacheEntry entry, object lockId, ulong version, LockAccessType accessType, OperationContext operationContext)
        {
            CheckRunning();
            CacheInsResultWithEntry result = _context.CacheImpl.Insert(key, entry, true, lockId, version, accessType, operationContext);
            switch (result.Result)
            {
                // As with Add, only these three results throw; others count as success.
                case CacheInsResult.ItemLocked:
                    throw new OperationFailedException("Item is locked.");
                case CacheInsResult.NeedsEviction:
                    throw new OperationFailedException("The cache is full and not enough items could be evicted.");
                case CacheInsResult.Failure:
                    throw new OperationFailedException("Generic operation failure; not enough information is available.");
            }
            // A change that came from the bridge is not sent back to it.
            if (!IsFromBridge(operationContext)) ReplicateToBridge(BridgeOpCodes.Insert, key, entry);
            // Dataset tracking gets the whole insert result, not just the entry.
            DatasetKeyInserted(key, result, entry.ObjectType, operationContext);
            return entry.Version;
        }

        public CompressedValueEntry GetGroup(object key, BitSet flagMap, string group, string subGroup,
            ref ulong version, ref object lockId, ref DateTime lockDate, TimeSpan lockTimeout,
            LockAccessType accessType, ReadThruOptions readOptions, OperationContext operationContext)
        {
            // group and subGroup play no part in the lookup; they go only to read-through below.
            CacheEntry e = GetEntry(key, ref lockId, ref lockDate, lockTimeout, accessType, operationContext, ref version);
            if (e == null || (readOptions != null && readOptions.Mode == ReadMode.ReadThruForced))
                e = ReadThru(key, flagMap, group, subGroup, readOptions, operationContext) ?? e;
            if (e == null)
                return null;
            return ToValueEntry(e);
        }

        public CacheEntry GetCacheEntry(object key, string group, string subGroup, ref object lockId, ref DateTime lockDate,
            TimeSpan lockTimeout, LockAccessType accessType, OperationContext operationContext, ref ulong version)
        {
            return GetEntry(key, ref lockId, ref lockDate, lockTimeout, accessType, operationContext, ref version);
        }

        private CacheEntry GetEntry(object key, ref object lockId, ref DateTime lockDate, TimeSpan lockTimeout,
            LockAccessType accessType, OperationContext operationContext, ref ulong version)
        {
            CheckKey(key);
            CheckRunning();

            LockExpiration lockExpiration = null;
            // Only ACQUIRE makes a new lock id, date and expiration; other access types pass the
            // caller's lockId on unchanged.
            if (accessType == LockAccessType.ACQUIRE)
            {
                lockId = NewLockId();
                lockDate = DateTime.UtcNow;
                lockExpiration = new LockExpiration(lockTimeout);
            }
            // lockId, lockDate and version go by ref, so the topology can hand back the values it
            // holds.
            return _context.CacheImpl.Get(key, ref version, ref lockId, ref lockDate, lockExpiration, accessType, operationContext);
        }

        /// <summary>The items found among <paramref name="keys"/>, each as a <see cref="CompressedValueEntry"/>.</summary>
        public IDictionary GetBulk(string[] keys, BitSet flagMap, ReadThruOptions readOptions, OperationContext operationContext)
        {
            CheckRunning();
            Hashtable found = new Hashtable();
            // No locks and no read-through here; a key seen earlier in the array is skipped, a
            // miss is left out of the result, and a null key throws partway through.
            foreach (string key in keys)
            {
                CheckKey(key);
                if (found.ContainsKey(key))
                    continue;
                ulong version = 0;
                object lockId = null;
                DateTime lockDate = DateTime.MinValue;
                CacheEntry e = _context.CacheImpl.Get(key, ref version, ref lockId, ref lockDate, null, LockAccessType.IGNORE_LOCK, operationContext);
                if (e != null)
                    found[key] = ToValueEntry(e);
            }
            return found;
        }

        /// <summary>Which of <paramref name="keys"/> the cache holds, under <c>items-found</c>.</summary>
        public Hashtable Contains(IList keys, OperationContext operationContext)
        {
            CheckRunning();
            ArrayList present = new ArrayList();
            // A key given twice and present is listed twice, since nothing removes duplicates.
            foreach (object key in keys)
            {
                CheckKey(key);
                if (_context.CacheImpl.Contains(key, operationContext))
                    present.Add(key);
            }
            Hashtable result = new Hashtable();
            result["items-found"] = present;
            return result;
        }

        public void Touch(List<string> keys, OperationContext operationContext)
        {
            CheckRunning();
            _context.CacheImpl.Touch(keys, operationContext);
        }

        /// <returns>The removed item, or null when the key held nothing.</returns>
        public CompressedValueEntry Remove(object key, BitSet flag, object callbackEntry, object lockId, ulong version,
            LockAccessType accessType, string providerName, OperationContext operationContext)
        {
            CheckKey(key);
            CheckRunning();
            // The reason passed down is Removed; the bridge hears only when something was actually
            // removed.
            CacheEntry e = _context.CacheImpl.Remove(key, ItemRemoveReason.Removed, true, lockId, version, accessType, operationContext);
            if (e != null && !IsFromBridge(operationContext)) ReplicateToBridge(BridgeOpCodes.Remove, key, null);
            // Called even when nothing was removed, with a null entry.
            DatasetKeyRemoved(key, e, operationContext);
            return e == null ? null : ToValueEntry(e);
        }

        public void Clear(BitSet flag, object callbackEntry, OperationContext operationContext)
        {
            CheckRunning();
            // Possibly on the thread pool: the cache is cleared, then the bridge is told unless
            // the clear came from it, then the dataset notifications are cleared.
            RunMaybeAsync(operationContext, "Cache.Clear", delegate { _context.CacheImpl.Clear(operationContext); if (!IsFromBridge(operationContext)) ReplicateToBridge(BridgeOpCodes.ClearOperation, null, null); _datasetNotifications?.ClearCache(true); });
        }

        /// <summary>Adds an expiration to an item that exists; false when there is no such item.</summary>
        public bool AddExpirationHint(object key, ExpirationHint hint, OperationContext operationContext)
        {
            CheckKey(key);
            CheckRunning();
            // Uses the topology's Add overload that takes a hint, which attaches it to the
            // existing item.
            return _context.CacheImpl.Add(key, hint, operationContext);
        }

        /// <summary>
        /// Locks an item for <paramref name="lockTimeout"/> (zero: until released). False when the
        /// item does not exist or another holds its lock; then <paramref name="lockId"/> and
        /// <paramref name="lockDate"/> are the holder's.
        /// </summary>
        public bool Lock(object key, TimeSpan lockTimeout, out object lockId, out DateTime lockDate, OperationContext operationContext)
        {
            CheckKey(key);
            CheckRunning();
            // A fresh id and date are made for each call; they go by ref, so on failure they come
            // back as the current holder's.
            lockId = NewLockId();
            lockDate = DateTime.UtcNow;
            return _context.CacheImpl.Lock(key, new LockExpiration(lockTimeout), ref lockId, ref lockDate, operationContext);
        }

        public void Unlock(object key, object lockId, bool isPreemptive, OperationContext operationContext)
        {
            CheckKey(key);
            CheckRunning();
            _context.CacheImpl.UnLock(key, lockId, isPreemptive, operationContext);
        }

        /// <summary>The next chunk of the enumeration of the keys, which <paramref name="pointer"/> names.</summary>
        public EnumerationDataChunk GetNextChunk(EnumerationPointer pointer, OperationContext operationContext)
        {
            CheckRunning();
            return _context.CacheImpl.GetNextChunk(pointer, operationContext);
        }

        #endregion

        #region Clients

        /// <summary>The clients connected now.</summary>
        public IList<ClientInfo> ConnectedClients
        {
            // A copy taken under the lock; later connections and disconnections do not show in it.
            get { lock (_connectedClients) return new List<ClientInfo>(_connectedClients.Values); }
        }

        public void OnClientConnected(string clientId, string cacheId, ClientInfo clientInfo, long count)
        {
            lock (_connectedClients)
            {
                // The indexer replaces any entry already held for this client id instead of
                // throwing.
                _connectedClients[clientId] = clientInfo;
            }
            // NCacheLog is null before Start, so a client event arriving that early is simply not
            // logged; count comes from the caller, not from this dictionary.
            if (_context.NCacheLog != null && _context.NCacheLog.IsInfoEnabled)
                _context.NCacheLog.Info("Cache.OnClientConnected", "client '" + clientId + "' connected to '" + cacheId + "'; " + count + " connected.");
        }

        public void OnClientDisconnected(string clientId, string cacheId, long count)
        {
            lock (_connectedClients)
            {
                _connectedClients.Remove(clientId);
            }
            if (_context.NCacheLog != null && _context.NCacheLog.IsInfoEnabled)
                _context.NCacheLog.Info("Cache.OnClientDisconnected", "client '" + clientId + "' disconnected from '" + cacheId + "'; " + count + " connected.");
        }

        #endregion

        #region ICacheEventsListener

        void ICacheEventsListener.OnItemAdded(object key, OperationContext operationContext, EventContext eventContext)
        {
            // The delegate is copied first so an unsubscribe between the null check and the call
            // can't leave a null to invoke.
            ItemAddedCallback callback = ItemAdded;
            if (callback != null) callback(key, eventContext);
        }

        void ICacheEventsListener.OnItemUpdated(object key, OperationContext operationContext, EventContext eventContext)
        {
            ItemUpdatedCallback callback = ItemUpdated;
            if (callback != null) callback(key, eventContext);
        }

        void ICacheEventsListener.OnItemRemoved(object key, object value, ItemRemoveReason reason, OperationContext operationContext, EventContext eventContext)
        {
            ItemRemovedCallback callback = ItemRemoved;
            if (callback == null) return;
            // Handlers get the bare value and its flag; a value that is not a CacheEntry is passed
            // as it is, with a null flag.
            CacheEntry entry = value as CacheEntry;
            callback(key, entry != null ? entry.Value : value, reason, entry != null ? entry.Flag : null, eventContext);
        }

        void ICacheEventsListener.OnCacheCleared(OperationContext operationContext, EventContext eventContext)
        {
            CacheClearedCallback callback = CacheCleared;
            if (callback != null) callback(eventContext);
        }

        #endregion

        private static CacheEntry NewEntry(object value, ExpirationHint expiryHint, BitSet flag)
        {
            CacheEntry entry = new CacheEntry();
            entry.Value = value;
            entry.ExpirationHint = expiryHint;
            entry.Flag = flag;
            return entry;
        }

        /// <summary>
        /// Copies only Value, Flag and Type; version and lock details are not carried over.
        /// </summary>
        private static CompressedValueEntry ToValueEntry(CacheEntry e)
        {
            CompressedValueEntry value = new CompressedValueEntry();
            value.Value = e.Value;
            value.Flag = e.Flag;
            value.Type = e.Type;
            return value;
        }

        private static string NewLockId()
        {
            // Process id, UTC ticks and the counter joined by hyphens, e.g. process 4120 and
            // counter 7 give "4120-<ticks>-7".
            return Environment.ProcessId + "-" + DateTime.UtcNow.Ticks + "-" + Interlocked.Increment(ref _lockIdCounter);
        }

        /// <summary>Runs the work on the thread pool when the context asks for an asynchronous operation.</summary>
        private void RunMaybeAsync(OperationContext operationContext, string module, Action work)
        {
            // Only a boxed true under AsyncOperation makes the work asynchronous; a null context,
            // a missing field or a non-bool value runs it on the calling thread.
            object async = operationContext == null ? null : operationContext.GetValueByField(OperationContextFieldName.AsyncOperation);
            if (!(async is bool) || !(bool)async)
            {
                // On this path the work's exceptions reach the caller.
                work();
                return;
            }

            // On the pool the caller has already returned, so failures are logged under the module
            // name and go no further.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { work(); }
                catch (Exception e)
                {
                    ILogger log = _context.NCacheLog;
                    if (log != null) log.Error(module, e.ToString());
                }
            });
        }

        private static void CheckKey(object key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
        }

        private void CheckRunning()
        {
            // Thrown before Start, after Dispose, and while Dispose is stopping the services.
            if (!_isRunning)
                throw new OperationFailedException("Cache is not initialized");
        }
    }
}
