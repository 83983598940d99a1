/*
 * Runs one bridge node, which sits between several caches and copies each operation from one of
 * them to the others. Start builds a mirrored internal cache from a filled-in property template,
 * puts a queue over it and creates one replicator for each configured target cache. On the active
 * node, EnqueueBridgeOperations stores incoming operations in the queue, tagged with the ids of
 * the replicators that must receive them. The background Run loop dequeues keys and hands them to
 * those replicators, which fetch and remove the stored operations through callbacks into this
 * class. The other node only mirrors state through custom notifications and takes over when the
 * coordinator leaves. The _replicatorInStateTransfer list and the shared latches coordinate state
 * transfer, queue-full throttling and shutdown.
 */
using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Threading;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Bridging.Queues;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Monitoring.MetricsServer;
using Alachisoft.NCache.Common.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Bridging.Statistics;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Logs;
using System.Diagnostics.Metrics;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Bridging
{
     using Cache = Alachisoft.NCache.Caching.Cache;
     public partial class Bridge : IDisposable, IPublisherContextMetaPublisher
     {
          /// <summary>
          /// True only from the end of a successful Start until the first call to Stop; BridgeStats
          /// returns null while it is false.
          /// </summary>
          private bool _isRunning;
          /// <summary>
          /// Set bridge Id from BridgeConfig.
          /// </summary>
          private string _bridgeID = string.Empty;
          /// <summary>
          /// Copied from the configuration in Start. IsMakeTargetCacheActive maps this value to
          /// whether a target becomes active after state transfer, and any value it does not list
          /// yields passive.
          /// </summary>
          private string _topology = string.Empty;
          /// <summary>
          /// Set only when this node is, or becomes, the coordinator of the internal cache.
          /// EnqueueBridgeOperations throws while it is false, so a passive node never queues
          /// operations.
          /// </summary>
          private bool _isActive;
          /// <summary>
          /// Starts as true so that StartBridgeThread creates the Run thread only once. Dispose
          /// sets it back to true, which ends the Run loop at its next check.
          /// </summary>
          private bool _isThreadStopped = true;
          private bool _mainQueueInStateTransfer = false;
          /// <summary>
          /// Static, so it holds the internal cache name of whichever Bridge instance in the
          /// process was started most recently.
          /// </summary>
          private static string _cacheName;
          /// <summary>
          /// Static and shared by every Bridge instance in the process; it is read and written only
          /// through the static BridgeCacheFactory property.
          /// </summary>
          private static IBridgeCacheFactory _bridgeCacheFactory;

          #region Properties

          public bool IsRunning { get { return _isRunning; } }
          public string BridgeId { get { return _bridgeID; } }

          public static IBridgeCacheFactory BridgeCacheFactory
          {
              get { return _bridgeCacheFactory; }
              set { _bridgeCacheFactory = value; }
          }

          /// <summary>
          /// Needs to be set before Start, because Start passes it to the metrics publisher and to
          /// every replicator it creates.
          /// </summary>
          public IMetricsTransporterFactory MetricsTransporterFactory
          {
              get { return _transporterFactory; }
              set { _transporterFactory = value; }
          }

          /// <summary>
          /// Set bridge configuration from bridgeConfig.
          /// </summary>
          public BridgeConfiguration BridgeConfig
          {
               get { return _bridgeConfig; }
               set { _bridgeConfig = value; }
          }

          public BridgeMembershipController BridgeMembershipController { get { return _bridgeMembershipController; } }

          /// <summary>
          /// Builds a new snapshot on each read and returns null when the bridge is not running.
          /// Queue count, cache count, uptime and node list are filled in only when the queue, its
          /// internal cache and cluster-level statistics are present. Callers should therefore
          /// expect default values in those fields.
          /// </summary>
          public BridgeStatistics BridgeStats
          {
               get
               {
                    BridgeStatistics stats = null;

                    if (_isRunning)
                    {
                         stats = new BridgeStatistics(_bridgeConfig.ID);
                         stats.QueueCapacity = _bridgeConfig.QueueConfig.Size;

                         if (_queue != null)
                         {
                              stats.QueueCount = _queue.QueueCount;
                              Cache bridgeInternalCache = _queue.CacheInstance;
                              if (bridgeInternalCache != null)
                              {
                                   stats.CacheCount = bridgeInternalCache.Count;
                                   var clusterCacheStats = bridgeInternalCache.Statistics as ClusterCacheStatistics;
                                   if (clusterCacheStats != null)
                                   {
                                        stats.UpTime = clusterCacheStats.UpTime;
                                        stats.BridgeNodes = clusterCacheStats.Nodes;
                                   }
                              }
                         }
                    }

                    return stats;
               }
          }

          /// <summary>
          /// Reads the coordinator flag live from the internal cache on every call. It can only be
          /// used while _cache is set, which means between Start and Dispose.
          /// </summary>
          public bool IsActiveNode { get { return _cache.IsCoordinator; } }

          public long BlockInterval
          {
               get
               {
                    // Both timestamps are turned into milliseconds since 1970, so only their
                    // difference matters. With _blockinterval = 10 and 4,500 ms elapsed since Stop
                    // recorded _startShutDown, the result is (10,000 − 4,500) / 1,000 = 5 by
                    // integer division. Once at least a full second past the interval has elapsed,
                    // the value becomes negative.
                    long ticks = (_startShutDown.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond;
                    return (Convert.ToInt32(_blockinterval * 1000) -(int)((DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerMillisecond - ticks)) / 1000;
               }
               set { _blockinterval = value; }
          }

          internal long QueueCount
          {
               get { return _queue.QueueCount; }
          }

          public bool IsActive
          {
               get { return _isActive; }
          }

          #endregion

          /// <summary>
          /// Holds one logger per source cache name. GetLogger creates each one on first request
          /// and locks the dictionary itself around the lookup.
          /// </summary>
          private Dictionary<string, InMemoryLogger> _inMemoryLoggers = new Dictionary<string, InMemoryLogger>();
          /// <summary>
          /// Holds the bridge lifecycle bits. Start sets BridgeZero, and Stop sets the
          /// graceful-down bit and later the disposed bit. Run stops draining the queue while
          /// QueueStatusInitialized is set here.
          /// </summary>
          private Alachisoft.NCache.Common.Threading.Latch _shutDownStatusLatch = new Alachisoft.NCache.Common.Threading.Latch(BridgeShutDownStatusBit.BridgeNone);
          /// <summary>
          /// Monitor object that pairs the timed Wait in Stop with the PulseAll in
          /// ShutDownGraceful. Stop resumes when the windup thread finishes or when the graceful
          /// timeout elapses, whichever comes first.
          /// </summary>
          private object _shutdownMutex = new object();
          /// <summary>
          /// Recorded at the start of Stop; the BlockInterval property counts down from this
          /// moment.
          /// </summary>
          private DateTime _startShutDown;
          private long _blockinterval;

          /// <summary>
          /// These private delegates back the public events below. The Raise methods take their
          /// invocation lists, and the async callback handlers remove any subscriber whose call
          /// failed with a SocketException.
          /// </summary>
          private event MemberJoinedCallback _memberJoinedEvent;

          private event QueueFullCallback _queueFullEvent;

          private event BridgeIsFunctionalCallback _bridgeFunctionalEvent;

          private event BridgeStopped _bridgeStopped;

          private event StartStateTransferCallBack _startStateTransferEvent;

          private event ReplicatorStatusCallBack _replicatorStatusEvent;

          private event BridgeToCacheEventCallBack _bridgeToCacheEvent;

          #region Events

          public event MemberJoinedCallback MemberJoined
          {
               add { _memberJoinedEvent += value; }
               remove { _memberJoinedEvent -= value; }
          }

          public event QueueFullCallback OnQueueFull
          {
               add { _queueFullEvent += value; }
               remove { _queueFullEvent -= value; }
          }

          public event BridgeIsFunctionalCallback OnBridgeIsFunctional
          {
               add { _bridgeFunctionalEvent += value; }
               remove { _bridgeFunctionalEvent -= value; }
          }

          public event BridgeStopped OnBridgeStopped
          {
               add { _bridgeStopped += value; }
               remove { _bridgeStopped -= value; }
          }

          public event StartStateTransferCallBack OnStartStateTransfer
          {
               add { _startStateTransferEvent += value; }
               remove { _startStateTransferEvent -= value; }
          }

          public event ReplicatorStatusCallBack ReplicatorStatusEvent
          {
               add { _replicatorStatusEvent += value; }
               remove { _replicatorStatusEvent -= value; }
          }

          public event BridgeToCacheEventCallBack BridgeToCacheEvent
          {
               add { _bridgeToCacheEvent += value; }
               remove { _bridgeToCacheEvent -= value; }
          }

          #endregion

          /// <summary>
          /// Stays null when performance counters are disabled in the configuration. This is why
          /// the enqueue and state-transfer paths check it before use.
          /// </summary>
          protected StatsCounter _perfStatsColl;
          /// <summary>
          /// Free space, in megabytes, that the internal cache must have before
          /// IsSpaceAvailableInBridge lets replication resume. Start reads it from app settings and
          /// uses 30 when the setting is missing or below 1.
          /// </summary>
          private int _cacheSizeThreshold;
          /// <summary>
          /// Milliseconds that PeriodicallyCheckForSpace sleeps between checks while the queue
          /// stays full.
          /// </summary>
          private int _cacheSizeCheckingInterval = 5000; // Setting as a constant, not declared on app.config
          /// <summary>
          /// At most one space-checking thread exists at a time. CreateThreadForCheckingSpace
          /// assigns this field under _sync_mutex, and the thread clears it in its own finally
          /// block.
          /// </summary>
          private Thread _checkForSpaceInBridge;
          private bool _isCacheSizeCheckingThreadActive = false;
          /// <summary>
          /// Number of seconds of state-transfer inactivity after which IsStateTransferTimedOut
          /// lets a new transfer replace a stalled one. Start forces values outside 3 to 60,
          /// including a missing setting, to 20.
          /// </summary>
          private int _bridgeCacheStateTransferTimeout; // Solution for NCacheNet:13987

          /// <summary>
          /// Non-null only after this node has taken over as coordinator. Run replays these keys to
          /// the replicators once and then sets the field back to null.
          /// </summary>
          private ClusteredArrayList _pendingOperationKeys;

          /// <summary>
          /// Read from app settings when the Bridge is constructed and published as the server in
          /// PublishMetadata. It is null when the setting is absent.
          /// </summary>
          private string serverNode = System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.BindToIP"];

          #region Configs for bridge to cache

          /// <summary>
          /// Property-string template for the internal mirrored cache. CreateCacheConfig replaces
          /// {0} with the bridge id and each other brace token with a configuration value. The
          /// heap's max-objects and max-size both receive the queue size, and eviction is turned
          /// off. The notifications block enables add, update, remove and clear notifications, and
          /// the tcpping section lists every bridge node with the bridge port.
          /// </summary>
          private string _configString = "cache(" +
                               "store-type='distributed-cache';" +
                               "data-format='binary';" +
                               "name='{0}';" +
                               "class='{0}';" +
                               "perf-counters='false';" +
                               "log(trace-errors='{TraceErrors}';enabled='{LogEnabled}';trace-notices='{TraceNotices}';trace-warnings='{TraceWarnings}';trace-debug='{TraceDebug}';)" +
                               "cache-classes(" +
                               "{0}=mirror-server(" +
                                   "op-timeout='{OPTIME}';" +
                                   "is-bridge='true';" +
                                   "active-node='{NACTIVE}';" +
                                   "notification-priority='low';" +
                                   "clean-interval='15';" +
                                   "stats-repl-interval='60';" +
                                   "notifications(" +
                                         "item-remove='true';" +
                                         "item-add='true';" +
                                         "item-update='true';" +
                                         "cache-clear='true';" +
                                   ")" +
                                   "internal-cache=local-cache(" +
                                       "clean-interval='15';" +
                                       "scavenging-policy(" +
                                             "eviction-enabled='false';" +
                                             "class='priority';" +
                                             "evict-ratio='0';" +
                                             "priority(" +
                                                   "default-value='normal';" +
                                             ")" +
                                       ")" +
                                       "storage(" +
                                             "class='heap';" +
                                             "heap(" +
                                                   "max-objects='{NSIZE}';" +
                                                   "max-size='{NSIZE}';" +
                                             ")" +
                                       ")" +
                                   ")" +
                                   "cluster(group-id='{0}';class='tcp';" +
                                         "channel(" +
                                             "tcp(" +
                                                   "start_port='{NPORT}';" +
                                               "connection_retries='2';" +
                                               "connection_retry_interval='2';" +
                                               "use_heart_beat='false'" +
                                             ")" +
                                             "tcpping(initial_hosts='{NSERVERS}';" +
                                                   "num_initial_members='{NSERVERCOUNT}';" +
                                             ")" +
                                        ")" +
                                   ")" +
                               ")" +
                               ")" +
                          ")" +
                          "web-cache(shared='true';cache-id='{0}')";

          /// <summary>
          /// Internal mirror cache created in Start. Its coordinator flag decides which node is
          /// active, and its custom notifications carry messages between the two bridge nodes.
          /// </summary>
          private Cache _cache;

          #endregion

          #region Members

          private BridgeConfiguration _bridgeConfig;            
          /// <summary>
          /// Either a HashQueue or a LinearQueue, chosen by CreateQueue; both are built over _cache
          /// and share the state transfer corresponder.
          /// </summary>
          private Alachisoft.NCache.Bridging.Queues.Queue _queue;
          /// <summary>
          /// Keyed by replicator id. Start assigns the ids 0, 1, 2 and so on in the order of
          /// TargetCacheConfigList. RemoveCacheFromBridge deletes entries without renumbering the
          /// rest, so the ids can have gaps.
          /// </summary>
          private Dictionary<int, BridgeReplicator> _operationReplicators = new Dictionary<int, BridgeReplicator>();
          /// <summary>
          /// Ids of the replicators that receive state-transfer operations. StartStateTransfer
          /// leaves exactly one id here, and Run and OnTransferableKeyListHandler use only the
          /// first entry. Most accesses lock the list itself.
          /// </summary>
          private List<int> _replicatorInStateTransfer = new List<int>(); 
          private Thread _bridgeThread;
          /// <summary>
          /// Serializes event raising and also the start and end of the space-checking thread.
          /// </summary>
          private readonly object _sync_mutex = new object();
          private ILogger _ncacheLog;
          private StateTransferCorresponder _stateTransferCorresponder;
          /// <summary>
          /// Time of the last queue-full notification; RaiseQueueFullEvent suppresses repeats
          /// within 10 seconds of it.
          /// </summary>
          private DateTime? _eventRaisedTimestamp;
          private BridgeMembershipController _bridgeMembershipController;
          private BridgeOperationsHistoryMgr _bridgeOpHistoryMgr;
          /// <summary>
          /// Maps each cache name to the ids of every other replicator, so an operation is never
          /// queued back to the cache it came from. UpdateCacheTargetReplicatorsMap rebuilds it,
          /// and names are compared case-insensitively.
          /// </summary>
          private Dictionary<string, List<int>> _cacheTargetReplicatorsMap = new Dictionary<string, List<int>>(StringComparer.InvariantCultureIgnoreCase);
          private IMetricsTransporterFactory _transporterFactory = null;

          /// <summary>
          /// Event sink for bridge log. 
          /// </summary>
          private ILogger NCacheLog { get { return _ncacheLog; } }
          #endregion

          #region Methods (private)
          /// <summary>
          /// Body of the bridge thread, which only runs on the active node. Each pass first replays
          /// any keys left over from a previous coordinator. It then drains the queue until the
          /// queue is empty or QueueStatusInitialized is set, and then blocks in WaitForItem.
          /// Errors inside a pass are logged and the loop goes on; an interrupt or abort ends it
          /// through the outer handlers.
          /// </summary>
          internal void Run()
          {
               try
               {
                    while (!_isThreadStopped)
                    {
                        try
                        {
                            // Set by PopulatePendingOperationKeys when this node takes over as
                            // coordinator. The keys are replayed once, before anything new is
                            // dequeued, and then dropped.
                            if (_pendingOperationKeys != null)
                            {
                                PopulatePendingOperationsToReplicators();
                                _pendingOperationKeys.Clear();
                                _pendingOperationKeys = null; // No more keys are pending now.
                            }

                            // Draining stops while the latch bit is set; items stay in the queue
                            // for a later pass.
                            while (_queue.QueueCount > 0 && !_shutDownStatusLatch.IsAnyBitsSet(BridgeShutDownStatusBit.QueueStatusInitialized))
                            {
                                object cacheKey;
                                ulong itemVersion;
                                string sourceCacheCompleteName;

                                // Dequeue returns the key, the item version and the originating
                                // cache name. The replicators later fetch the operation itself by
                                // key and version through OnReplicatorGetBridgeOperation.
                                BridgeOperation operation = _queue.Dequeue(out cacheKey, out itemVersion,out sourceCacheCompleteName);

                                if (operation != null)
                                {
                                    // A state-transfer operation goes only to the first replicator
                                    // in state transfer. If that list is empty, for example
                                    // because the transfer has already ended, the leftover entry
                                    // is removed from the cache and the loop moves on.
                                    if (operation.IsStateTransferOperation)
                                    {
                                        lock (_replicatorInStateTransfer)
                                        {
                                            if (_replicatorInStateTransfer.Count == 0)
                                            {
                                                _queue.RemoveResidualOperationFromCache(cacheKey);
                                                continue;
                                            }

                                            BridgeReplicator operationReplicator;
                                            int bridgeReplicatorId = _replicatorInStateTransfer[0];
                                            if (_operationReplicators.TryGetValue(bridgeReplicatorId, out operationReplicator))
                                            {
                                                operationReplicator.EnqueueOperationForReplication(cacheKey, operation.Size, itemVersion, sourceCacheCompleteName, 0);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An ordinary operation goes to every replicator whose
                                        // target name differs from the originating cache name,
                                        // compared case-insensitively. A replicator with no target
                                        // name receives every operation.
                                        foreach (BridgeReplicator operationReplicator in _operationReplicators.Values)
                                        {
                                            if (operationReplicator.TargetCacheNameWithAlias == null || !operationReplicator.TargetCacheNameWithAlias.Equals(sourceCacheCompleteName, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                operationReplicator.EnqueueOperationForReplication(cacheKey, operation.Size, itemVersion, sourceCacheCompleteName, 0);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (NCacheLog.IsErrorEnabled)
                                NCacheLog.Error("Bridge Bridge.RUN", ex.ToString());
                        }

                        // Waits with no timeout until the queue reports an item. Dispose
                        // interrupts this thread, and the outer catch blocks below handle the
                        // resulting exception.
                        _queue.WaitForItem(Timeout.Infinite);
                    }
               }
               catch (ThreadAbortException tae)
               {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("Bridge bridge.RUN", "Async bridge stopped. " + tae.ToString());
               }
               catch (ThreadInterruptedException te)
               {
                    if (NCacheLog.IsInfoEnabled) NCacheLog.Info("Bridge Bridge.RUN", "Async bridge stopped. " + te.ToString());
               }
               catch (System.Exception e)
               {
                    NCacheLog.Error("Bridge AsyncReplicator.RUN", "Async bridge stopped. " + e.ToString());
               }
          }
          #endregion

          #region	/                       --- Constructor ---           /

          public Bridge()
          {
          }

          #endregion

          public void Stats(string bridgeId)
          {
          }

          /// <summary>
          /// Writes a single critical-info log entry that summarises the bridge, replicators,
          /// source caches and queue. It reads _cache and _queue directly, so it needs a started
          /// bridge that has not been disposed.
          /// </summary>
          public void LogBridgeStatus()
          {
               StringBuilder builder = new StringBuilder();
               builder.AppendLine().AppendLine();
               builder.Append("============================== Bridge State ===============================").AppendLine();
               builder.Append("Bridge Name: " + _bridgeID).AppendLine();
               builder.Append("Topology: " + _topology).AppendLine();
               builder.Append("Bridge Running State: " + _isRunning).AppendLine();
               builder.Append("Bridge Active State: " + _isActive).AppendLine();

               if (_bridgeThread != null)
                    builder.Append("Bridge Thread State:  " + _bridgeThread.ThreadState).AppendLine();

               builder.Append("Replicators Count : " + _operationReplicators.Count).AppendLine();
               builder.Append("Replicators in StateTransfer:  " + _replicatorInStateTransfer.Count).AppendLine();

               if (_stateTransferCorresponder != null)
               {
                    builder.Append("State Transfer Corresponder Status: " + _stateTransferCorresponder.Status).AppendLine();
                    builder.Append("Transferable Key Count: " + _stateTransferCorresponder.TrasferableKeyList.Count).AppendLine();
               }

               if (_bridgeMembershipController != null)
               {
                    if (_bridgeMembershipController.BridgeCaches != null)
                    {
                         builder.Append("Bridge Caches Count: " + _bridgeMembershipController.BridgeCaches.Count).AppendLine();
                    }

                    if (_bridgeMembershipController.BridgeSrcCacheInfo != null)
                    {
                         builder.Append("Bridge Source Cache Count: " + _bridgeMembershipController.BridgeSrcCacheInfo.Count).AppendLine();

                         foreach (SrcCacheInfo cacheInfo in _bridgeMembershipController.BridgeSrcCacheInfo.Values)
                         {
                              if (cacheInfo != null)
                              {
                                   if (cacheInfo.ClientLst != null)
                                   {
                                        builder.Append("Source Cache Client List Count: [ " + cacheInfo.ClientLst.Count).Append(" ] ");
                                   }
                                   builder.Append("Source Cache Name: [  " + cacheInfo.SrcCacheID).Append(" ] ");
                                   builder.AppendLine();
                              }
                         }
                    }
               }

               builder.Append("Bridge Internal Cache Count: " + _cache.Count).AppendLine();

               builder.Append("Queue Status: " + _queue.Status()).AppendLine();
               builder.Append("Queue Name: " + _queue.Name).AppendLine();
               builder.Append("Queue Count: " + _queue.QueueCount).AppendLine();

               builder.AppendLine();
               builder.AppendLine("Remove got called in queue: " + _queue.TimesRemoveGotCalled);
               builder.AppendLine("Times it actually found a replicator against a key: " + _queue.TimesRemoveFoundReplicator);
               builder.AppendLine();

               foreach (BridgeReplicator replicator in _operationReplicators.Values)
               {
                    builder.AppendLine();
                    builder.Append(replicator.LogReplicatorStatus()).AppendLine();
                    builder.AppendLine();
               }

               // When the queue count and the cache count differ and the cache holds more, every
               // cache key is appended to the entry. Errors while enumerating are swallowed, so
               // the log entry is still written.
               if (_queue != null)
               {
                    if (_queue.QueueCount != _queue.CacheCount)
                    {
                         builder.AppendLine("Queue State Mis-match").AppendLine();
                         builder.AppendLine();

                         if (_queue.CacheCount > _queue.QueueCount)
                         {
                              builder.Append("Cache Keys");
                              try
                              {
                                   var cacheInstance = _queue.CacheInstance.GetEnumerator() as IDictionaryEnumerator;
                                   if (cacheInstance != null)
                                   {
                                        while (cacheInstance.MoveNext())
                                        {
                                             object key = cacheInstance.Key;
                                             builder.Append(key.ToString());
                                        }
                                   }
                              }
                              catch (Exception ex) { }
                         }
                    }
               }

               builder.AppendLine("=======================================================================").AppendLine();
               NCacheLog.CriticalInfo(builder.ToString());
          }

          #region	/                 --- Start/Stop ---           /

          /// <summary>
          /// Start the bridge by first creating the queues, replicatorss and cache server.
          /// </summary>
          /// <param name="bridgeConfig">Bridge Configuration</param>
          public void Start(BridgeConfiguration bridgeConfig,string userId ,string password)
          {
               // The internal cache is created first because the logger, metrics publisher, queue
               // and replicators are all built from it or its log. Replicators start only on the
               // coordinator. The other node instead subscribes to MemberLeft and asks its peer
               // for the current state-transfer status. Any failure is logged, followed by a
               // Stop(false) attempt, and the exception is rethrown.
               try
               {
                    // Passes BridgeZero as the bit to set, and the graceful-down and disposed bits
                    // as those to clear, so flags left over from an earlier run do not carry into
                    // this start.
                    _shutDownStatusLatch.SetStatusBit(BridgeShutDownStatusBit.BridgeZero, BridgeShutDownStatusBit.BridgeIsGracefulDown | BridgeShutDownStatusBit.BridgeStatusDisposed);
                    _stateTransferCorresponder = new StateTransferCorresponder();
                    _bridgeConfig = bridgeConfig;

                    // A null or empty ID, or a null or empty topology below, raises
                    // ArgumentNullException. The catch below then calls Stop(false) and rethrows
                    // it.
                    if (_bridgeConfig.ID != null && _bridgeConfig.ID != string.Empty)
                    {
                         _bridgeID = _bridgeConfig.ID;
                    }
                    else
                    {
                         throw new ArgumentNullException("Bridge ID cannot be an empty string");
                    }
                    if (_bridgeConfig.Topology != null && _bridgeConfig.Topology != string.Empty)
                    {
                         _topology = _bridgeConfig.Topology;
                    }
                    else
                    {
                         throw new ArgumentNullException("Bridge Topology cannot be an empty string");
                    }

                    string config = _configString;

                    // CreateCacheConfig fills the template from the current _bridgeConfig, so
                    // _bridgeID and _bridgeConfig must already be set.
                    config = CreateCacheConfig();

                    // Credentials are passed only when both are non-empty; otherwise the cache is
                    // created with a null user and password.
                    if(!String.IsNullOrEmpty(userId) && !String.IsNullOrEmpty(password))
                    {
                        _cache = CacheFactory.CreateBridgeCacheFromPropertyString(config, userId, password, true);
                    }
                    else
                    {
                        _cache = CacheFactory.CreateBridgeCacheFromPropertyString(config, null, null, true);
                    }
                    _cacheName = _cache.Name;
                    // From here on NCacheLog is the internal cache's logger. Before this line it
                    // is null, which is why the catch block below uses a null-conditional call.
                    _ncacheLog = _cache.NCacheLog;

                    // The publisher is given this Bridge as its metadata source, used by
                    // PublishMetadata below. Its session id is the internal cache's monitoring id,
                    // which is also handed to every replicator.
                    MetricsPublisher publisher = new MetricsPublisher(MetricsTransporterFactory, this);
                    publisher.SessionId = _cache.MonitoringId;

                    // The collector type depends on
                    // ServiceConfiguration.PublishCountersToCacheHost. That collector is then
                    // wrapped in an OpenTelemetryStatsCollector, which replaces it in
                    // _perfStatsColl. A failure to load the monitoring category is logged, and
                    // start-up continues.
                    if (_bridgeConfig.PerfCounterConfig.PerfEnabled)
                    {
                         if (ServiceConfiguration.PublishCountersToCacheHost) _perfStatsColl = new CustomStatsCollector(_bridgeConfig.ID);
                         else _perfStatsColl = new PerfStatsCollector(_bridgeConfig.ID);

                         _perfStatsColl = new OpenTelemetryStatsCollector(_perfStatsColl);

                         _perfStatsColl.StatsPublisher = publisher;

                         try
                         {
                              MonitoringConfigManager manager = new MonitoringConfigManager();
                              _perfStatsColl.Category = manager.GetCategory("NCache Bridge");
                         }
                         catch (Exception exc)
                         {
                              if (NCacheLog.IsErrorEnabled)
                                   NCacheLog.Error("Monitoring Module", exc.ToString());
                         }

                         _perfStatsColl.PublishingCategory = Publisher.Perfmon;
                         _perfStatsColl.InitializePerfCounters();
                    }
                    // The publisher is initialized whether or not performance counters are
                    // enabled.
                    publisher.Initialize();

                    _bridgeMembershipController = new BridgeMembershipController(NCacheLog);
                    // CreateQueue must run after _cache, _stateTransferCorresponder and
                    // _perfStatsColl are assigned, because it passes all three to the queue.
                    CreateQueue();

                    // Each replicator gets a role latch set from its configured status; only a
                    // case-insensitive "active" makes it active. SetLatch also registers the latch
                    // with the membership controller under the target name.
                    int replicatorId = 0;
                    foreach (TargetCacheCofiguration targetConfig in _bridgeConfig.TargetCacheConfigList)
                    {
                        Latch latch = new Latch(BridgeReplicatorStatus.Passive);
                        BridgeReplicator replicator = new BridgeReplicator(replicatorId, targetConfig, NCacheLog, _topology,
                            true, _bridgeConfig.PerfCounterConfig.PerfEnabled, _bridgeConfig.QueueConfig.OptimizationEnabled, _transporterFactory, _bridgeConfig.ID, _bridgeConfig.ConfigID ,publisher.SessionId);
                        // Replicators call back into the bridge to report a connection, fetch and
                        // remove queued operations, ask for the topology's target role and leave
                        // state transfer.
                        replicator.OnConnectedToRemoteCache += OnConnectedToRemoteCache;
                        replicator.OnGetBridgeOperation += OnReplicatorGetBridgeOperation;
                        replicator.OnRemoveOperations += OnReplicatorRemoveOperations;
                        replicator.OnGetIsMakeTargetActivePassive += OnGetIsMakeTargetActivePassive;
                        replicator.OnRemoveReplicatorFromStateTransfer += OnRemoveReplicatorFromStateTransfer;

                        if (targetConfig.Status.ToLower().Equals("active"))
                        {
                            latch.SetStatusBit(BridgeReplicatorStatus.Active, BridgeReplicatorStatus.Passive);
                        }
                        else
                        {
                            latch.SetStatusBit(BridgeReplicatorStatus.Passive, BridgeReplicatorStatus.Active);
                        }

                        SetLatch(replicator, latch);
                        _operationReplicators.Add(replicatorId, replicator);
                        replicatorId++;
      
                         // Only the coordinator starts its replicators here. A non-coordinator
                         // starts them in _cache_MemberLeft when it takes over.
                         if (_cache.IsCoordinator) replicator.Start();
                    }
                    // The queue receives the dictionary's live key collection, so later additions
                    // and removals are visible to it without being assigned again.
                    _queue.Replicators = _operationReplicators.Keys;

                    // Only the coordinator becomes active, subscribes to member-join events and
                    // forwards source-cache changes to its peer. A node that takes over later
                    // subscribes the membership controller handlers in _cache_MemberLeft, but not
                    // MemberJoined.
                    if (_cache.IsCoordinator)
                    {
                         _isActive = true;
                         _cache.MemberJoined += OnMemberJoined;
                         _bridgeMembershipController.OnSrcCacheConnected += OnSrcCacheConnected;
                         _bridgeMembershipController.OnNewSrcCacheConnected += OnNewSrcCacheConnected;
                    }

                    // A passive node watches for members leaving, which is its signal to take
                    // over; the coordinator starts the Run thread now.
                    if (!_cache.IsCoordinator) _cache.MemberLeft += _cache_MemberLeft;
                    else StartBridgeThread();

                    // Both nodes listen for the custom notifications that carry messages between
                    // the bridge nodes.
                    _cache.CustomNotif += OnCustomNotification;
                    _isRunning = true;

                    new BridgeStatistics(_bridgeID);

                    // A passive node pulls queue state from its peer on a thread-pool thread. It
                    // also asks the active node to resend the state-transfer status and key list,
                    // which the active node handles under GetStateTransferStatus in
                    // OnCustomNotification.
                    if (!_cache.IsCoordinator)
                    {
                         ThreadPool.QueueUserWorkItem(new WaitCallback(StartStateTransferWithPeerBridgeNodeAsync));
                         SendMessageToPeerBridgeNode(InterBridgeOpCodes.GetStateTransferStatus, new object());
                    }

                    // These handlers pass key lists and end-of-transfer signals from the
                    // corresponder on to the replicators.
                    _stateTransferCorresponder.OnTransferableKeyList += OnTransferableKeyListHandler;
                    _stateTransferCorresponder.OnEndOfStateTransfer += OnEndofStateTransferHandler;

                    // The operations history manager is started on every node, whether active or
                    // passive.
                    _bridgeOpHistoryMgr = new BridgeOperationsHistoryMgr(NCacheLog, new Common.Threading.TimeScheduler());
                    _bridgeOpHistoryMgr.Start();

                    // TryParse leaves 0 for a missing or invalid setting, so the fallback to 30 MB
                    // covers both cases.
                    int.TryParse(System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.BridgeSizeThreshold"], out _cacheSizeThreshold);
                    if (_cacheSizeThreshold < 1) _cacheSizeThreshold = 30;

                    // Solution for NCacheNet: 13987
                    int.TryParse(System.Configuration.ConfigurationSettings.AppSettings["NBridgeServer.BridgeCacheStateTransferTimeout"], out _bridgeCacheStateTransferTimeout);
                    // For example, a setting of 2 or 90 becomes 20, while 45 is kept as it is.
                    if (_bridgeCacheStateTransferTimeout < 3 || _bridgeCacheStateTransferTimeout > 60) _bridgeCacheStateTransferTimeout = 20;

                    if (NCacheLog != null)
                    {
                        NCacheLog.CriticalInfo("Bridge.Start", $"BridgeSizeThreshold has been set to {_cacheSizeThreshold} MB.");
                        NCacheLog.CriticalInfo("Bridge.Start", $"BridgeCacheStateTransferTimeout has been set to {_bridgeCacheStateTransferTimeout} seconds.");
                        NCacheLog.CriticalInfo("Bridge.Start", _bridgeConfig.QueueConfig.OptimizationEnabled ? "Optimized queue is enable." : "Optimized queue is disabled.");
                    }

                    // Built last, once all replicators exist. EnqueueBridgeOperations looks up
                    // each source cache name in this map.
                    UpdateCacheTargetReplicatorsMap();
               }
               catch (Exception exc)
               {
                    NCacheLog?.Error("Bridge.Start", exc.ToString());
                    AppUtil.LogEvent("NCache Bridge", exc.ToString(), EventLogEntryType.Error, 1030, 1, true);

                    // Stop(false) runs Dispose to release whatever was created. Its own errors are
                    // ignored, so the original exception is the one rethrown.
                    try
                    {
                         Stop(false);
                    }
                    catch (Exception ex) { }

                    throw exc;
               }
          }

          /// <summary>
          /// Method can help to get any counter along with instance of the already used counters instantiated during start. 
          /// Certain counters can fail fetching at the time of stop; hence, wrap it in a try catch.
          /// </summary>
          /// <param name="counterName">Name of Counter</param>
          /// <returns>Counter value</returns>
          public double GetCounterValue(string counterName)
          {
               // Returns -10 when counters are disabled and no collector exists; otherwise it
               // returns whatever the collector reports.
               double keyTimes = -10;
               if (_perfStatsColl != null)
                    keyTimes = _perfStatsColl.GetCounterValue(counterName);
               return keyTimes;
          }

          /// <summary>
          /// Asks the first replicator whose target name matches cacheId, case-insensitively, for
          /// the counter. It returns 0 when no replicator matches or when any error occurs, so 0
          /// also stands for a failed lookup.
          /// </summary>
          public double GetCacheCounterValue(string cacheId, string counterName)
          {
               try
               {
                    if(_operationReplicators != null)
                    {
                         foreach (BridgeReplicator replicator in _operationReplicators.Values)
                         {
                              if (replicator.TargetCacheNameWithAlias.Equals(cacheId,StringComparison.InvariantCultureIgnoreCase))
                              {
                                   return replicator.GetCounterValue(counterName);
                              }
                         }
                    }
                  
               }
               catch { }
               return 0;
          }
          /// <summary>
          /// Method to start the thread which handles the bridge events.
          /// </summary>
          internal void StartBridgeThread()
          {
               // Guarded by _isThreadStopped, so a call made while the Run thread exists does
               // nothing. The thread is a background thread and does not keep the process alive.
               if (_isThreadStopped)
               {
                    _isThreadStopped = false;
                    _bridgeThread = new Thread(new ThreadStart(Run));
                    _bridgeThread.IsBackground = true;
                    _bridgeThread.Name = "BridgeThread";
                    _bridgeThread.Start();
               }
          }

          /// <summary>
          /// Method to stop the bridge and all the queues + replicators associated with it.
          /// </summary>
          public void Stop(bool isGracefulDown)
          {
               // The bridge is marked as not running first, so BridgeStats returns null during
               // shutdown. OnBridgeStopped subscribers are then called synchronously on this
               // thread.
               _isRunning = false;
               // Defaults of 180 seconds and 3 seconds, which GracefulTimeout may override on the
               // graceful path.
               int graceFulTimeout = 180;
               int blockInterval = 3;

               if (_bridgeStopped != null)
                    _bridgeStopped();

               _startShutDown = DateTime.Now;

               // On the graceful path, ShutDownGraceful runs on its own thread while this thread
               // waits on _shutdownMutex for up to graceFulTimeout seconds, which is 180,000 ms
               // with the default. The lock is held while that thread starts, so its PulseAll
               // cannot run before this Wait has released the monitor.
               if (isGracefulDown)
               {
                    _shutDownStatusLatch.SetStatusBit(BridgeShutDownStatusBit.BridgeIsGracefulDown, BridgeShutDownStatusBit.BridgeIsStopped);
                    string timeoutNote = GracefulTimeout.GetBridgeGracefulShutDownTimeout(ref graceFulTimeout, ref blockInterval);
                    if (timeoutNote != null)
                         NCacheLog.CriticalInfo("Bridge.GracefulShutDown", timeoutNote);
                    NCacheLog.CriticalInfo("Bridge.Stop", "Graceful Shutdown Timeout: " + graceFulTimeout);
                    NCacheLog.CriticalInfo("Bridge.Stop", "Starting Graceful Shutdown Processor...");
                    lock (_shutdownMutex)
                    {
                         Thread _shutDownThread = new Thread(new ThreadStart(ShutDownGraceful));
                         _shutDownThread.Name = BridgeId + ".GraceFullShutDownProcessor";
                         _shutDownThread.IsBackground = true;
                         _shutDownThread.Start();

                         System.Threading.Monitor.Wait(_shutdownMutex, (graceFulTimeout * 1000));
                    }
                    // Only the graceful path stops the internal cache before Dispose; a
                    // non-graceful stop goes straight to Dispose.
                    _cache.Stop(isGracefulDown);
                    NCacheLog.CriticalInfo("Bridge.Stop", "Graceful Shutdown Process has ended.");
               }

               // Dispose runs on both paths, and the disposed bit is set afterwards.
               Dispose();
               _shutDownStatusLatch.SetStatusBit(BridgeShutDownStatusBit.BridgeStatusDisposed, BridgeShutDownStatusBit.BridgeIsRunning);
          }

          /// <summary>
          /// Runs on the graceful shutdown thread. It asks every replicator to wind up, sleeps for
          /// blockInterval seconds, and then waits on each replicator in turn. Its finally block
          /// always pulses _shutdownMutex, so the wait in Stop ends even when an exception cuts the
          /// windup short.
          /// </summary>
          public void ShutDownGraceful()
          {
               int graceFulTimeout = 180;
               int blockInterval = 3;
               // The timeouts are read again here because this method runs separately from Stop;
               // only blockInterval is used.
               string timeoutNote = GracefulTimeout.GetBridgeGracefulShutDownTimeout(ref graceFulTimeout, ref blockInterval);
               if (timeoutNote != null)
                    NCacheLog.CriticalInfo("Bridge.GracefulShutDown", timeoutNote);
               try
               {
                    NCacheLog.CriticalInfo("Bridge.ShutDownGraceful", "Waiting For" + blockInterval + "seconds...");
                    foreach (BridgeReplicator replicator in _operationReplicators.Values)
                    {
                         if (replicator != null)
                              replicator.WindUpTask();
                    }

                    NCacheLog.CriticalInfo("Bridge.ShutDownGraceful", "Waiting for Background process completion.");
                    System.Threading.Thread.Sleep(blockInterval * 1000);
                    NCacheLog.CriticalInfo("Bridge.ShutDownGraceful", "Starting Windup Tasks.");

                    // Each replicator gets the BlockInterval property, not the local value. That
                    // property gives the seconds remaining since Stop began, so replicators
                    // reached later receive smaller values.
                    foreach (BridgeReplicator replicator in _operationReplicators.Values)
                    {
                         if (replicator != null)
                              replicator.WaitForShutDown(BlockInterval);
                    }
               }
               catch (ThreadAbortException tae)
               {
                    NCacheLog.Error("Bridge.ShutdownGraceful", "Graceful Shutdown have stopped. " + tae.ToString());
               }
               catch (ThreadInterruptedException te)
               {
                    NCacheLog.Error("Bridge.ShutdownGraceful", "Graceful Shutdown have stopped. " + te.ToString());
               }
               catch (Exception e)
               {
                    NCacheLog.Error("Bridge.GracefulShutDown", "Shutdown have stopped. " + e.ToString());
               }
               finally
               {
                    lock (_shutdownMutex)
                    {
                         System.Threading.Monitor.PulseAll(_shutdownMutex);
                    }
               }
          }

          /// <summary>
          /// Cleans up the bridge before shutting down.
          /// </summary>
          public void Dispose()
          {
               // Set first so the Run loop exits at its next check and StartBridgeThread can
               // create a fresh thread later.
               _isThreadStopped = true;

               // The queue is disposed and the thread interrupted only while the Run thread is
               // alive. The log is flushed just before the interrupt.
               if (_bridgeThread != null && _bridgeThread.IsAlive)
               {
                    _queue.Dispose();

                    try
                    {
                         if (_bridgeThread.IsAlive)
                         {
                              NCacheLog.Flush();
                              _bridgeThread.Interrupt();
                         }
                    }
                    catch (Exception e) { }
               }

               // _perfStatsColl is null when counters are disabled. The catch absorbs that case as
               // well as any disposal error.
               try { _perfStatsColl.Dispose(); }
               catch (Exception e)
               {
               }
               // Setting _cache to null after disposing it means the second check further down
               // finds nothing left to dispose.
               if (_cache != null)
               {
                    _cache.Dispose();
                    _cache = null;
               }

               if (_bridgeMembershipController != null)
               {
                    _bridgeMembershipController.Dispose();
                    _bridgeMembershipController = null;
               }

               // Each replicator is stopped non-gracefully and disposed, and then the dictionary
               // is emptied. LogBridgeStatus and the lookup methods then see no replicators.
               foreach (BridgeReplicator replicator in _operationReplicators.Values)
               {
                    replicator.Stop(false);
                    replicator.Dispose();
               }
               _operationReplicators.Clear();

               if (_cache != null)
               {
                    _cache.Dispose();
                    _cache = null;
               }

               if (_bridgeOpHistoryMgr != null)
               {
                    _bridgeOpHistoryMgr.Stop();
                    _bridgeOpHistoryMgr.Dispose();
               }

               // Interrupting the space checker ends its sleep; the checker's own finally block
               // clears the thread field.
               if (_checkForSpaceInBridge != null)
                    _checkForSpaceInBridge.Interrupt();

               if (_replicatorInStateTransfer != null)
                    _replicatorInStateTransfer.Clear();
          }

          /// <summary>
          /// Gets a logger attached to the source cache provided.
          /// </summary>
          /// <param name="srcCache">Name of the source cache</param>
          /// <returns></returns>
          public InMemoryLogger GetLogger(string srcCache)
          {
               InMemoryLogger logger = null;
               // Lookup and creation happen under one lock, so concurrent callers for the same
               // source cache share one logger. srcCache cannot be null because it is used as a
               // dictionary key.
               lock (_inMemoryLoggers)
               {
                    if (_inMemoryLoggers.ContainsKey(srcCache))
                    {
                         logger = _inMemoryLoggers[srcCache];
                    }
                    else
                    {
                         logger = new InMemoryLogger();
                         logger.Initialize(srcCache, "From Source", NCacheLog);
                         _inMemoryLoggers.Add(srcCache, logger);
                    }
               }
               return logger;
          }

          /// <summary>
          /// Callback called by ItemReplicator whenever it receives an operation from the cache.  
          /// This method enters the operation in queue and replicator gets the operation through
          /// queue. operation stays in queue until it is added to replicator.
          /// 
          /// </summary>
          /// <param name="operation"></param>
          /// <param name="srcCacheCompleteName"></param>
          /// <returns></returns>
          public HashVector EnqueueBridgeOperations(Alachisoft.NCache.Common.DataStructures.BridgeOperation[] operations, string srcCacheCompleteName)
          {
               // Returns the operations that were not queued, each mapped to its EnqueuResult; an
               // empty result means every operation was accepted. Any exception is rethrown to the
               // caller.
               EnqueuResult result = EnqueuResult.FailedToEnqueue;
               HashVector failedOperations = new HashVector();
               try
               {
                    // Only the active node accepts operations. On a passive node the exception
                    // below reaches the caller.
                    if(_isActive)
                    {
                         for (int i = 0; i < operations.Length; i++)
                         {
                              BridgeOperation operation = operations[i];

                              if (operation != null)
                              {
                                   //During state transfer, all operations which arrive during transfer of state are added to queue.  
                                   if (_stateTransferCorresponder.Status == StateTransferStatus.InTransit && !operation.IsCollectionOperation)
                                   {
                                        // During a transfer that is in transit, collection
                                        // operations pass straight through. A repeated
                                        // state-transfer copy of a key already marked is dropped,
                                        // otherwise the key is marked. An operation carrying a
                                        // full CacheEntry marks its key. Any other operation on an
                                        // unmarked key is skipped and not reported as failed. Each
                                        // state-transfer operation also refreshes the timer that
                                        // IsStateTransferTimedOut reads.
                                        if (operation.IsStateTransferOperation)
                                        {
                                             _stateTransferCorresponder.UpdateStateTransferTimer();
                                             if (_stateTransferCorresponder.IsItemMarkedStateTransfered(operation.Key))
                                                  continue;
                                             else
                                                  _stateTransferCorresponder.MarkItemStateTransfered(operation.Key);
                                        }
                                        else if (((IOptimizedQueueOperation)operation).Data != null && ((IOptimizedQueueOperation)operation).Data is CacheEntry)
                                        {
                                             _stateTransferCorresponder.MarkItemStateTransfered(operation.Key);
                                        }
                                        else
                                        {
                                             if (!_stateTransferCorresponder.IsItemMarkedStateTransfered(operation.Key))
                                             {
                                                  continue;
                                             }
                                        }
                                   }

                                   // State-transfer operations are queued only for the replicators
                                   // in state transfer, under that list's lock. If the list is
                                   // empty, nothing is enqueued for the operation.
                                   if (operation.IsStateTransferOperation)
                                   {
                                       //Increamenting perSec Count for statetransfer operations
                                       if (_perfStatsColl != null)
                                       {
                                           _perfStatsColl.IncrementStateTxfrPerSecStats();
                                       }

                                        lock (_replicatorInStateTransfer)
                                        {
                                             if (_replicatorInStateTransfer.Count > 0)
                                                  result = _queue.Enqueue(operation, _replicatorInStateTransfer, srcCacheCompleteName);
                                        }
                                   }
                                   else
                                   {
                                        // Ordinary operations go to every replicator except the
                                        // one whose target is the source. The indexer throws
                                        // KeyNotFoundException when srcCacheCompleteName has no
                                        // entry, and that exception propagates to the caller.
                                        List<int> targetIds = _cacheTargetReplicatorsMap[srcCacheCompleteName];
                                        result = _queue.Enqueue(operation, targetIds, srcCacheCompleteName);
                                   }

                                   if (result != EnqueuResult.Success)
                                   {
                                        // On QueueFull, the current operation and all remaining
                                        // ones are reported as failed, and the shared index i ends
                                        // the outer loop too. For example, with 5 operations and
                                        // the third rejected, indices 2, 3 and 4 come back as
                                        // QueueFull. Listeners are then notified, at most once per
                                        // 10 seconds, and a space checker starts if none is
                                        // running.
                                        if (result == EnqueuResult.QueueFull)
                                        {
                                             for (; i < operations.Length; i++) failedOperations.Add(operations[i], result);

                                             RaiseQueueFullEvent();
                                             CreateThreadForCheckingSpace();
                                        }
                                        else
                                        {
                                             // Any other failure is reported for this one
                                             // operation, and the loop goes on with the next.
                                             failedOperations.Add(operation, result);
                                        }
                                   }
                              }
                         }
                    }
                    else
                    {
                         throw new Exception("Passive Bridge Node cannot accept operation");
                    }
               }
               catch (Exception e)
               {
                    throw e;
               }
               return failedOperations;
          }

          public StateTransferInfo GetStateTransferStatus(string uniqueCacheID)
          {
               return _stateTransferCorresponder.GetStateTransferStatus(uniqueCacheID);
          }

          /// <summary>
          /// Method to set the state transferable keys from source to the target cache. 
          /// </summary>
          /// <param name="keyList">Transferable keys list between source and target cache.</param>
          public void SetStateTransferKeysList(ArrayList keyList)
          {
               // The active node then sends the passive peer the same keys together with the ids
               // in _replicatorInStateTransfer, unless the transfer is already in WrapUp.
               _stateTransferCorresponder.SetTransferableKeyList(keyList);

               //Inform Peer(Passive Node) About State Transfer Of Keys
               InformPassiveNodeAboutStateTransferKeyList();
          }

          /// <summary>
          /// Ends the local transfer and sends SignalEndOfStateTransfer to the peer. On receipt,
          /// the peer ends its own transfer and clears its list of replicators in transfer. Errors
          /// are logged, not thrown.
          /// </summary>
          public void SignalEndOfStateTransfer(bool isReplicatorBeingRemoved = false)
          {
               try
               {
                    _stateTransferCorresponder.EndStateTransfer(true, isReplicatorBeingRemoved);
                    SendMessageToPeerBridgeNode(InterBridgeOpCodes.SignalEndOfStateTransfer, new object());

               }
               catch (Exception e)
               {
                    NCacheLog.Error(e.ToString());
               }
          }

          /// <summary>
          /// Starts a state transfer from the source cache to the target cache.
          /// </summary>
          /// <param name="sourceCache"></param>
          /// <param name="targetCache"></param>
          public void StartStateTransfer(string sourceCache, string targetCache)
          {
               // -1 means the cache was not found. Both names must belong to configured
               // replicators, and the source replicator must be connected. Each failed check
               // throws ManagementException with a message naming the cache.
               int targetID = -1;
               int sourceID = -1;
               if(!IsCacheAvailable(sourceCache))
               {
                    throw new ManagementException("\"" + sourceCache + "\" is not part of this bridge.");

               }
               if (!IsCacheAvailable(targetCache))
               {
                    throw new ManagementException("\"" + targetCache + "\" is not part of this bridge.");

               }
    
               lock (_operationReplicators)
               {
                    //Get Corresponding replicator of to target cache
                    foreach (BridgeReplicator replicator in _operationReplicators.Values)
                    {
                         if (replicator.TargetCacheNameWithAlias.Equals(sourceCache, StringComparison.InvariantCultureIgnoreCase))
                         {
                              sourceID = replicator.ReplicatorId;
                              if (!replicator.IsConnected)
                              {
                                   throw new ManagementException("Can not initiate state transfer because source cache \"" + sourceCache + "\" is unavailable.");
                              }
                         }

                         if (replicator.TargetCacheNameWithAlias.Equals(targetCache, StringComparison.InvariantCultureIgnoreCase))
                         {
                              targetID = replicator.ReplicatorId;
                         }
                    }
               }

               // The target is found whenever the IsCacheAvailable check above passed for
               // targetCache.
               if (targetID != -1)//Successful START
               {
                    // A transfer with no activity for longer than _bridgeCacheStateTransferTimeout
                    // seconds is reset first, so that a new one can replace it. A transfer still
                    // within the timeout makes the status check below throw.
                    if (IsStateTransferTimedOut())
                    {
                         _stateTransferCorresponder.ResetBridgeStateTransfer(NCacheLog);
                    }
                    lock (_replicatorInStateTransfer)
                    {
                         if (_stateTransferCorresponder.Status == StateTransferStatus.InTransit
                              || _stateTransferCorresponder.Status == StateTransferStatus.StartTransfer)
                         {
                              throw new ManagementException($"Bridge is already undergoing a state transfer from \"{_stateTransferCorresponder.SourceCacheCompleteName}\" to \"{_stateTransferCorresponder.TargetCacheCompleteName}\".");
                         }

                         // Clearing and then adding leaves exactly one replicator, the target's,
                         // in state transfer.
                         _replicatorInStateTransfer.Clear();
                         if (!_replicatorInStateTransfer.Contains(targetID))
                              _replicatorInStateTransfer.Add(targetID);
                    }
                    // Begins the transfer in the corresponder and notifies subscribers with the
                    // source cache name. It then logs, writes the event log and sends the transfer
                    // details to the passive peer.
                    RaiseStateTransferEvent(sourceCache, targetCache, sourceID);

                    string msg = $"State transfer started from \"{sourceCache}\"  to \"{targetCache}\".";

                    if (NCacheLog != null)
                    {
                         NCacheLog.CriticalInfo("Bridge.StartStateTransfer()", msg);
                    }

                    //WriteToEventLog
                    AppUtil.LogEvent("NCache Bridge", msg, EventLogEntryType.Information, 1018, 3, true);

                    //Inform Replictors In State Transfer
                    InformPassiveNodeAboutStateTransfer();
               }
          }

          /// <summary>
          /// This method checks whether State-Transfer has taken more than X seconds to complete on logging node. 
          /// If true, return true else false
          /// </summary>
          /// <returns></returns>
          private bool IsStateTransferTimedOut()
          {
               bool isTimedOut = false;
               // Locking on the corresponder also serializes this check with
               // RemoveCacheFromBridge. For example, with a 20-second timeout and the timer last
               // set 25 seconds ago, the transfer counts as timed out. A transfer whose timer has
               // no value never times out here.
               lock (_stateTransferCorresponder)
               {
                    if (_stateTransferCorresponder != null)
                    {
                         if (_stateTransferCorresponder.Status == StateTransferStatus.InTransit ||
                             _stateTransferCorresponder.Status == StateTransferStatus.StartTransfer)
                         {
                              if (_stateTransferCorresponder.StateTransferTimer.HasValue)//Solution for NCacheNet: 13987
                              {
                                   if (DateTime.UtcNow - _stateTransferCorresponder.StateTransferTimer > TimeSpan.FromSeconds(_bridgeCacheStateTransferTimeout))
                                   {
                                        isTimedOut = true;
                                   }
                              }
                         }
                    }
               }
               return isTimedOut;
          }

          /// <summary>
          /// Casts the integer to BridgeReplicatorRole; any value other than Active or Passive
          /// matches no case and changes nothing. For every replicator whose target matches cacheId
          /// case-insensitively, the role latch is switched and subscribers are notified once per
          /// match.
          /// </summary>
          public void ReplicatorRoleChange(string cacheId, int bridgeReplicatorRoleValue)
          {
               if (string.IsNullOrEmpty(cacheId))
                    throw new ArgumentNullException("SourceCacheID");

               BridgeReplicatorRole bridgeReplicatorRole = (Common.Enum.BridgeReplicatorRole)bridgeReplicatorRoleValue;
               foreach (BridgeReplicator replicator in _operationReplicators.Values)
               {
                    switch (bridgeReplicatorRole)
                    {
                         case BridgeReplicatorRole.Active:
                              if (replicator.TargetCacheNameWithAlias.Equals(cacheId, StringComparison.InvariantCultureIgnoreCase))
                              {
                                   replicator.BridgeReplicatorRoleLatch.SetStatusBit(BridgeReplicatorStatus.Active, BridgeReplicatorStatus.Passive);
                                   RaiseReplicatorStatusChangeEvent(cacheId, BridgeReplicatorRole.Active);
                              }

                              break;
                         case BridgeReplicatorRole.Passive:
                              if (replicator.TargetCacheNameWithAlias.Equals(cacheId, StringComparison.InvariantCultureIgnoreCase))
                              {
                                   replicator.BridgeReplicatorRoleLatch.SetStatusBit(BridgeReplicatorStatus.Passive, BridgeReplicatorStatus.Active);
                                   RaiseReplicatorStatusChangeEvent(cacheId, BridgeReplicatorRole.Passive);
                              }
                              break;
                    }
               }
          }

          /// <summary>
          /// Returns the target name of the last replicator the dictionary enumerates, or null when
          /// there are none. Connection state is not checked.
          /// </summary>
          internal string GetLastActiveConnectedCacheId()
          {
               string sourceCache = null;
               lock (_operationReplicators)
               {
                    if (_operationReplicators.Count > 0)
                    {
                         foreach (BridgeReplicator replicator in _operationReplicators.Values)
                         {
                              sourceCache = replicator.TargetCacheNameWithAlias;
                         }
                    }

               }
               return sourceCache;
          }

          /// <summary>
          /// IsActive stays false, its default, when no replicator matches. If both bits were set,
          /// the Passive check runs second and its false value wins.
          /// </summary>
          public ReplicatorStatusInfo GetReplicatorStatus(string cacheNameWithAlias)
          {
               ReplicatorStatusInfo info = new ReplicatorStatusInfo();
               foreach (BridgeReplicator replicator in _operationReplicators.Values)
               {
                    if (replicator.TargetCacheNameWithAlias.Equals(cacheNameWithAlias, StringComparison.InvariantCultureIgnoreCase))
                    {
                         if (replicator.BridgeReplicatorRoleLatch.IsAnyBitsSet(BridgeReplicatorStatus.Active))
                         {
                              info.IsActive = true;
                         }
                         if (replicator.BridgeReplicatorRoleLatch.IsAnyBitsSet(BridgeReplicatorStatus.Passive))
                         {
                              info.IsActive = false;
                         }
                    }
               }
               return info;
          }

	#region Async Event Raising
          /// <summary>
          /// Completion callback for an asynchronous call to a state-transfer subscriber, with the
          /// delegate passed in as AsyncState. A SocketException removes that subscriber from the
          /// event; any other exception is ignored.
          /// </summary>
          internal void StartStateTransferAsyncCallbackHandler(IAsyncResult ar)
          {
               // Retrieve the delegate.
               StartStateTransferCallBack cb = (StartStateTransferCallBack)ar.AsyncState;

               try
               {
                    cb.EndInvoke(ar);
               }
               catch (SocketException ex)
               {
                    lock (_startStateTransferEvent)
                    {
                         _startStateTransferEvent -= cb;
                    }
               }
               catch (Exception ex)
               {
               }
          }

          /// <summary>
          /// Same completion pattern for a replicator-status subscriber: a SocketException
          /// unsubscribes it, and other errors are ignored.
          /// </summary>
          internal void ReplicatorStatusChangeAsyncCallbackHandler(IAsyncResult ar)
          {
               // Retrieve the delegate.
               ReplicatorStatusCallBack cb = (ReplicatorStatusCallBack)ar.AsyncState;

               try
               {
                    cb.EndInvoke(ar);
               }
               catch (SocketException ex)
               {
                    lock (_replicatorStatusEvent)
                    {
                         _replicatorStatusEvent -= cb;
                    }
               }
               catch (Exception ex)
               {
               }
          }

          /// <summary>
          /// Same completion pattern for a queue-full subscriber: a SocketException unsubscribes
          /// it, and other errors are ignored.
          /// </summary>
          internal void QueueFullAsyncCallbackHandler(IAsyncResult ar)
          {
               // Retrieve the delegate.
               QueueFullCallback cb = (QueueFullCallback)ar.AsyncState;

               try
               {
                    cb.EndInvoke(ar);
               }
               catch (SocketException ex)
               {
                    lock (_queueFullEvent)
                    {
                         _queueFullEvent -= cb;
                    }
               }
               catch (Exception ex)
               {
               }
          }

          /// <summary>
          /// Same completion pattern for a bridge-functional subscriber: a SocketException
          /// unsubscribes it, and other errors are ignored.
          /// </summary>
          internal void BridgeFunctionalAsynAsyncCallbackHandler(IAsyncResult ar)
          {
               // Retrieve the delegate.
               BridgeIsFunctionalCallback cb = (BridgeIsFunctionalCallback)ar.AsyncState;

               try
               {
                    cb.EndInvoke(ar);
               }
               catch (SocketException ex)
               {
                    lock (_bridgeFunctionalEvent)
                    {
                         _bridgeFunctionalEvent -= cb;
                    }
               }
               catch (Exception ex)
               {
               }
          }

          /// <summary>
          /// Same completion pattern for a bridge-to-cache subscriber: a SocketException
          /// unsubscribes it, and other errors are ignored.
          /// </summary>
          private void BridgeToCacheAsyncCallbackHandler(IAsyncResult ar)
          {
               // Retrieve the delegate.
               BridgeToCacheEventCallBack cb = (BridgeToCacheEventCallBack)ar.AsyncState;

               try
               {
                    cb.EndInvoke(ar);
               }
               catch (SocketException ex)
               {
                    lock (_bridgeToCacheEvent)
                    {
                         _bridgeToCacheEvent -= cb;
                    }
               }
               catch (Exception ex)
               {
               }
          }
          #endregion
     
          #endregion

          #region	/                 --- Private Methods ---           /
          /// <summary>
          /// Fills the template by plain text replacement; BridgeNodes must not be null. {NSERVERS}
          /// turns the comma-separated node list into host[port] entries. For example, nodes "a,b"
          /// with port 9000 give "a[9000],b[9000]": each comma gains the port before it, and the
          /// port is appended once at the end.
          /// </summary>
          private string CreateCacheConfig()
          {
               System.Text.StringBuilder cacheConfig = new System.Text.StringBuilder(_configString);
               // {0} appears several times in the template, in the name, class, group id and cache
               // id, and StringBuilder.Replace changes every occurrence.
               cacheConfig.Replace("{0}", _bridgeID);
               //Load all the bridge nodes with ports.
               cacheConfig.Replace("{NSERVERS}", _bridgeConfig.BridgeNodes.Replace(",", "[" + _bridgeConfig.BridgePort.ToString() + "],") + "[" + _bridgeConfig.BridgePort.ToString() + "]");
               cacheConfig.Replace("{NPORT}", _bridgeConfig.BridgePort.ToString());
               cacheConfig.Replace("{NACTIVE}", _bridgeConfig.BridgeActive);
               cacheConfig.Replace("{NSIZE}", _bridgeConfig.QueueConfig.Size.ToString());
               cacheConfig.Replace("{NSERVERCOUNT}", _bridgeConfig.NumberOfBridgeNodes.ToString());
               cacheConfig.Replace("{OPTIME}", _bridgeConfig.OperationTimeout.ToString());
               cacheConfig.Replace("{TraceErrors}", _bridgeConfig.BridgeLogConfig.TraceErrors.ToString());
               cacheConfig.Replace("{LogEnabled}", _bridgeConfig.BridgeLogConfig.Enabled.ToString());
               cacheConfig.Replace("{TraceNotices}", _bridgeConfig.BridgeLogConfig.TraceNotices.ToString());
               cacheConfig.Replace("{TraceWarnings}", _bridgeConfig.BridgeLogConfig.TraceWarnings.ToString());
               cacheConfig.Replace("{TraceDebug}", _bridgeConfig.BridgeLogConfig.TraceDebug.ToString());
               return cacheConfig.ToString();
          }

          /// <summary>
          /// The optimization flag selects HashQueue, and otherwise LinearQueue is used. Both take
          /// the same arguments, so the rest of the class uses _queue the same way either way.
          /// </summary>
          private void CreateQueue()
          {
               if (_bridgeConfig.QueueConfig.OptimizationEnabled)
               {
                    _queue = new Queues.HashQueue(_cache,_stateTransferCorresponder, NCacheLog, _bridgeConfig.ID, _perfStatsColl);
               }
               else
               {
                    _queue = new Queues.LinearQueue(_cache, _stateTransferCorresponder, NCacheLog, _bridgeConfig.ID, _perfStatsColl);
               }
          }

          /// <summary>
          /// Topology strings are matched exactly and case-sensitively. "active-active" and "star"
          /// return true, "active-passive" and "hub-spoke" return false, and any other value also
          /// returns false.
          /// </summary>
          private bool IsMakeTargetCacheActive()
          {
               bool isActive = false;
               switch (_topology)
               {
                    case "active-active":
                         {
                              isActive = true;
                              break;
                         }
                    case "active-passive":
                         {
                              isActive = false;
                              break;
                         }
                    case "star":
                         {
                              isActive = true;
                              break;
                         }
                    case "hub-spoke":
                         {
                              isActive = false;
                              break;
                         }
               }
               return isActive;
          }

          /// <summary>
          /// Registered as each replicator's OnGetIsMakeTargetActivePassive handler in Start; it
          /// only forwards to IsMakeTargetCacheActive.
          /// </summary>
          private bool OnGetIsMakeTargetActivePassive()
          {
               return IsMakeTargetCacheActive();
          }

          /// <summary>
          /// The replicator and the membership controller receive the same latch object, so a role
          /// change made through either one is seen by both.
          /// </summary>
          private void SetLatch(BridgeReplicator operationReplicator, Latch latch)
          {
               operationReplicator.BridgeReplicatorRoleLatch = latch;
               _bridgeMembershipController.AddLatch(operationReplicator.TargetCacheNameWithAlias, latch);
          }

          /// <summary>
          /// If the replicator being removed is the source of the running transfer, that transfer
          /// is ended first. In every case, its id is then dropped from the list of replicators in
          /// transfer. Replicators call this, and so does OnEndofStateTransferHandler.
          /// </summary>
          private void OnRemoveReplicatorFromStateTransfer(int replicatorId)
          {
               if (_stateTransferCorresponder.ReplicatorIDofSourceCache == replicatorId)
               {
                    if (NCacheLog != null)
                    {
                         NCacheLog.CriticalInfo("Bridge.StateTransferInterrupted", $"State transfer interrupted between source cache \"{_stateTransferCorresponder.SourceCacheCompleteName}\" and target cache \"{_stateTransferCorresponder.TargetCacheCompleteName}\".");
                    }
                    _stateTransferCorresponder.EndStateTransfer(true);
               }
               lock (_replicatorInStateTransfer)
               {
                    if (_replicatorInStateTransfer.Contains(replicatorId))
                    {
                         _replicatorInStateTransfer.Remove(replicatorId);
                    }
               }
          }

          /// <summary>
          /// Runs under the transfer list's lock. It first collects the ids whose replicator makes
          /// its target active, and removes them only afterwards, because removing inside the first
          /// loop would change the list while it is being enumerated.
          /// OnRemoveReplicatorFromStateTransfer takes the same lock again, which works because C#
          /// locks are re-entrant.
          /// </summary>
          private void OnEndofStateTransferHandler(bool replicatorBeingRemoved)
          {
               //If Queue is in Statetransfer state or not
               lock (_replicatorInStateTransfer)
               {
                    List<int> targetActiveBridgeReplicatorList = new List<int>();
                    foreach (int rId in _replicatorInStateTransfer)
                    {
                         BridgeReplicator replicator;
                         if (_operationReplicators.TryGetValue(rId, out replicator))
                         {
                              // When the transfer ends because a replicator is being removed,
                              // every replicator still in transfer is told to end its part
                              // explicitly.
                              if (replicatorBeingRemoved) replicator.EndofStateTransfer();

                              if (replicator.MakeTargetCacheActive())
                              {
                                   targetActiveBridgeReplicatorList.Add(rId);
                              }
                         }
                    }

                    foreach (int bridgeId in targetActiveBridgeReplicatorList)
                    {
                         OnRemoveReplicatorFromStateTransfer(bridgeId);
                    }
               }

               string msg = $"State transfer has ended between bridge caches \"{_stateTransferCorresponder.SourceCacheCompleteName}\" and \"{_stateTransferCorresponder.TargetCacheCompleteName}\".";

               if (NCacheLog != null)
               {
                    NCacheLog.CriticalInfo("Bridge.EndStateTransfer", msg);
               }

               //WriteToEventLog
               AppUtil.LogEvent("NCache Bridge", msg, EventLogEntryType.Information, 1018, 3, true);

               //Clear the state transfer counter
               if (_perfStatsColl != null)
               {
                   // Resets the state-transfer counter that EnqueueBridgeOperations increments for
                   // each transferred operation.
                   _perfStatsColl.StateTxfrCounterClear();
               }
          }

          /// <summary>
          /// While the transfer is in transit, every replicator gets its own copy of the key list
          /// and the method returns. Otherwise, only the first replicator in transfer gets the list
          /// object itself. With an empty transfer list the id stays -1, TryGetValue fails and
          /// nothing happens.
          /// </summary>
          private void OnTransferableKeyListHandler(ArrayList transferableKeys)
          {
               int bridgeReplicatorId = -1;

               if (_stateTransferCorresponder.Status == StateTransferStatus.InTransit)
               {
                    foreach (BridgeReplicator replicator in _operationReplicators.Values)
                    {
                         replicator.SetTransferableKeys(new ArrayList(transferableKeys));
                    }

                    _mainQueueInStateTransfer = false;

                    return;
               }

               lock (_replicatorInStateTransfer)
               {
                    if (_replicatorInStateTransfer.Count > 0)
                         bridgeReplicatorId = _replicatorInStateTransfer[0];
               }

               BridgeReplicator operationReplicator;

               if (_operationReplicators.TryGetValue(bridgeReplicatorId, out operationReplicator))
               {
                    operationReplicator.SetTransferableKeys(transferableKeys);
               }
          }

          /// <summary>
          /// Replicators fetch a queued operation by key and version through this callback; the
          /// queue owns the stored copy.
          /// </summary>
          private BridgeOperation OnReplicatorGetBridgeOperation(object cacheKey, ulong itemVersion)
          {
               return _queue.FetchOperationFromCache(cacheKey, itemVersion);
          }

          /// <summary>
          /// Forwards a replicator's removal request to the queue, together with that replicator's
          /// id and the item version.
          /// </summary>
          private void OnReplicatorRemoveOperations(object cacheKey, int replicatorId, ulong itemVersion)
          {
               this._queue.RemoveOperationFromCache(cacheKey, replicatorId, itemVersion);
          }

          /// <summary>
          /// Runs on a thread-pool thread, queued from Start on a passive node; failures are only
          /// logged.
          /// </summary>
          private void StartStateTransferWithPeerBridgeNodeAsync(object state)
          {
               try
               {
                    if (_queue != null)
                    {
                         _queue.StartStateTransferWithPeerNode();
                    }
               }
               catch (Exception ex)
               {
                    NCacheLog.Error("Bridge.StartStateTransferWithPeerBridgeNode", ex.ToString());
               }
          }

          /// <summary>
          /// Each subscriber is started on its own task, in reverse subscription order, while
          /// _sync_mutex is held. The raiser does not wait for them, so their work and any
          /// exceptions they throw happen outside this lock.
          /// </summary>
          private void RaiseReplicatorStatusChangeEvent(string cacheId, Common.Enum.BridgeReplicatorRole replicatorEventType)
          {
               lock (_sync_mutex)
               {
                    if (this._replicatorStatusEvent != null)
                    {
                         // Get the list of listeners
                         Delegate[] invokees = this._replicatorStatusEvent.GetInvocationList();
                         for (int i = invokees.Length - 1; i >= 0; i--)
                         {
                              ReplicatorStatusCallBack subscriber = (ReplicatorStatusCallBack)invokees[i];
                              try
                              {
                                   TaskFactory taskFactory = new TaskFactory();
                                   taskFactory.StartNew(() => subscriber.Invoke(cacheId, replicatorEventType));
                              }
                              catch (SocketException se)
                              {
                                   this._replicatorStatusEvent -= subscriber;
                              }
                              catch (Exception e)
                              {
                              }
                         }
                    }
               }
          }

          /// <summary>
          /// Throttled: a call within 10 seconds of the previous raise returns without notifying or
          /// logging. For example, after a raise at t = 0 s, a call at t = 7 s is dropped and a
          /// call at t = 11 s notifies again.
          /// </summary>
          private void RaiseQueueFullEvent()
          {
               lock (_sync_mutex)
               {
                    if (_eventRaisedTimestamp != null)
                    {
                         if (_eventRaisedTimestamp.Value.AddSeconds(10) > DateTime.Now)
                         {
                              return;
                         }
                    }
                    _eventRaisedTimestamp = DateTime.Now;

                    if (this._queueFullEvent != null)
                    {
                         // Get the list of listeners
                         Delegate[] invokees = this._queueFullEvent.GetInvocationList();
                         for (int i = invokees.Length - 1; i >= 0; i--)
                         {
                              QueueFullCallback subscriber = (QueueFullCallback)invokees[i];
                              try
                              {
                                   TaskFactory taskFactory = new TaskFactory();
                                   taskFactory.StartNew(() => subscriber.Invoke());
                                }
                              catch (SocketException se)
                              {
                                   this._queueFullEvent -= subscriber;
                              }
                              catch (Exception e)
                              {
                              }
                         }
                    }

                    // The event-log entry is written even when there are no subscribers.
                    AppUtil.LogEvent("Bridge queue became full for \"" + BridgeId + "\".", EventLogEntryType.Information, 1039);
               }
          }

          /// <summary>
          /// The corresponder records the source, the target and the source replicator id under
          /// _sync_mutex before any subscriber task is started.
          /// </summary>
          private void RaiseStateTransferEvent(string sourceCache, string targetCache, int replicatorIDofSourceCache)
          {
               lock (_sync_mutex)
               {
                    //Declares State Transfer Of the bridge is in progress
                    _stateTransferCorresponder.BeginStateTransfer(sourceCache, targetCache, replicatorIDofSourceCache);

                    if (_startStateTransferEvent != null)
                    {
                         // Get the list of listeners
                         Delegate[] invokees = _startStateTransferEvent.GetInvocationList();
                         for (int i = invokees.Length - 1; i >= 0; i--)
                         {
                              StartStateTransferCallBack subscriber = (StartStateTransferCallBack)invokees[i];
                              try
                              {
                                   TaskFactory taskFactory = new TaskFactory();
                                   taskFactory.StartNew(() => subscriber.Invoke(sourceCache));
                              }
                              catch (SocketException se)
                              {
                                   _startStateTransferEvent -= subscriber;
                              }
                              catch (Exception e)
                              {
                              }
                         }
                    }
               }
          }

          /// <summary>
          /// Follows the same task-per-subscriber pattern. RemoveCacheFromBridge calls it with the
          /// source cache name and CacheRemovedFromBridge when the target of a running transfer is
          /// removed.
          /// </summary>
          private void RaiseBridgeToCacheEvent(string completeCacheName, Common.Enum.BridgeToCacheEventType bridgeToCacheEventType)
          {
               lock (_sync_mutex)
               {
                    if (this._bridgeToCacheEvent != null)
                    {
                         // Get the list of listeners
                         Delegate[] invokees = this._bridgeToCacheEvent.GetInvocationList();
                         for (int i = invokees.Length - 1; i >= 0; i--)
                         {
                              BridgeToCacheEventCallBack subscriber = (BridgeToCacheEventCallBack)invokees[i];
                              try
                              {
                                   TaskFactory taskFactory = new TaskFactory();
                                   taskFactory.StartNew(() => subscriber.Invoke(completeCacheName, bridgeToCacheEventType));
                              }
                              catch (SocketException se)
                              {
                                   this._bridgeToCacheEvent -= subscriber;
                              }
                              catch (Exception e)
                              {
                              }
                         }
                    }
               }
          }

          /// <summary>
          /// Sends a message to the other bridge node through a custom notification on the internal
          /// cache; the other node receives it in OnCustomNotification. Nothing is sent once
          /// Dispose has cleared _cache, and send errors are dropped, so delivery is best effort.
          /// </summary>
          private void SendMessageToPeerBridgeNode(InterBridgeOpCodes opCode, object eventArg)
          {
               if (_cache != null)
               {
                    try
                    {
                         _cache.SendNotification(opCode, eventArg);
                    }
                    catch (Exception ex)
                    {
                    }
               }
          }

          /// <summary>
          /// Notifies functional-state subscribers, each on its own task. Unlike the other raisers
          /// it takes no lock itself; both of its callers already hold _sync_mutex.
          /// </summary>
          private void ResuemBridgeActivity()
          {
               if (this._bridgeFunctionalEvent != null)
               {
                    // Get the list of listeners
                    Delegate[] invokees = this._bridgeFunctionalEvent.GetInvocationList();
                    for (int i = invokees.Length - 1; i >= 0; i--)
                    {
                         BridgeIsFunctionalCallback subscriber = (BridgeIsFunctionalCallback)invokees[i];
                         try
                         {
                              var taskFactory = new TaskFactory();
                              taskFactory.StartNew(() => subscriber.Invoke());
                         }
                         catch (SocketException se)
                         {
                              this._bridgeFunctionalEvent -= subscriber;
                         }
                         catch (Exception e)
                         {
                         }
                    }
               }
          }

          #endregion

          #region	/                 --- Event Handlers ---           /

          /// <summary>
          /// Whenever any replicator connects to its target, subscribers are told that the bridge
          /// is functional.
          /// </summary>
          private void OnConnectedToRemoteCache(int repicatorId)
          {
               lock (_sync_mutex)
               {
                    ResuemBridgeActivity();
               }
          }

          /// <summary>
          /// Called when a node joins the bridge node.
          /// </summary>
          /// <param name="clusterAddress"></param>
          /// <param name="serverAddress"></param>
          /// <param name="flag"></param>
          private void OnMemberJoined(object clusterAddress, object serverAddress, bool flag,EventContext eventContext)
          {
               // Only the cluster address is forwarded, cast to Address, so it has to be of that
               // type.
               if (_memberJoinedEvent != null)
                    _memberJoinedEvent((Address)clusterAddress);
          }

          /// <summary>
          /// Handles messages from the other bridge node. Every case acts only on the passive node
          /// except GetStateTransferStatus, which acts only on the active one. Every message, known
          /// or not, is then passed on to the queue's HandleBridgeOperation. The payloads are
          /// positional ArrayLists built by the Inform methods and by OnSrcCacheConnected.
          /// </summary>
          private void OnCustomNotification(object notifId, object data, EventContext eventContext)
          {
               if (notifId != null)
               {
                    InterBridgeOpCodes command = (InterBridgeOpCodes)notifId;
                    switch (command)
                    {
                         case InterBridgeOpCodes.SetStateTransferStatus:
                              {
                                   if (!IsActiveNode)
                                   {
                                        // The order matches InformPassiveNodeAboutStateTransfer:
                                        // source name, then target name, then the source
                                        // replicator id.
                                        ArrayList stateTransferStatusInfo = data as ArrayList;
                                        string sourceCacheCompleteName = stateTransferStatusInfo[0] as string;
                                        string targetCacheCompleteName = stateTransferStatusInfo[1] as string;
                                        int replicatorIDofSourceCache = (int)stateTransferStatusInfo[2];

                                        //Init Local State Transfer Corresponder
                                        _stateTransferCorresponder.BeginStateTransfer(sourceCacheCompleteName, targetCacheCompleteName, replicatorIDofSourceCache);
                                   }
                                   break;
                              }
                         case InterBridgeOpCodes.GetStateTransferStatus:
                              {
                                   if (IsActiveNode)
                                   {
                                        InformPassiveNodeAboutStateTransfer();
                                        InformPassiveNodeAboutStateTransferKeyList();
                                   }
                                   break;
                              }
                         case InterBridgeOpCodes.SetKeyList:
                              {
                                   if (!IsActiveNode)
                                   {
                                        // Index 0 holds the key list and index 1 the replicator
                                        // ids, as built by
                                        // InformPassiveNodeAboutStateTransferKeyList; the ids are
                                        // merged in without duplicates.
                                        ArrayList totalKeyInfo = data as ArrayList;

                                        ArrayList transferableKeys = totalKeyInfo[0] as ArrayList;
                                        ArrayList replicatorsInStateTransfer = totalKeyInfo[1] as ArrayList;

                                        _stateTransferCorresponder.SetTransferableKeyList(transferableKeys);
                                        lock (_replicatorInStateTransfer)
                                        {
                                             foreach (int repId in replicatorsInStateTransfer)
                                             {
                                                  if (!_replicatorInStateTransfer.Contains(repId))
                                                  {
                                                       _replicatorInStateTransfer.Add(repId);
                                                  }
                                             }
                                        }
                                   }
                                   break;
                              }
                         case InterBridgeOpCodes.SignalEndOfStateTransfer:
                              {
                                   if (!IsActiveNode)
                                   {
                                        // Passes false, whereas SignalEndOfStateTransfer on the
                                        // active node passes true.
                                        _stateTransferCorresponder.EndStateTransfer(false);
                                        lock (_replicatorInStateTransfer)
                                        {
                                             _replicatorInStateTransfer.Clear();
                                        }
                                   }
                                   break;
                              }
                         case InterBridgeOpCodes.SetBridgeSrcCaches:
                              {
                                   if (!IsActiveNode)
                                   {
                                        // Index 0 is the cache list and index 1 the per-cache
                                        // info, as sent by OnSrcCacheConnected; the passive node
                                        // simply replaces its copies.
                                        ArrayList stateTransferStatusInfo = data as ArrayList;
                                        ArrayList bridgeCaches = stateTransferStatusInfo[0] as ArrayList;
                                        Hashtable BridgeSrcCacheInfo = stateTransferStatusInfo[1] as Hashtable;
                                        _bridgeMembershipController.BridgeCaches = bridgeCaches;
                                        _bridgeMembershipController.BridgeSrcCacheInfo = BridgeSrcCacheInfo;
                                   }
                                   break;
                              }
                         case InterBridgeOpCodes.SetBridgeCoordinator:
                              {
                                   if (!IsActiveNode)
                                   {
                                        ArrayList stateTransferStatusInfo = data as ArrayList;
                                        ArrayList bridgeCaches = stateTransferStatusInfo[0] as ArrayList;
                                        Hashtable BridgeSrcCacheInfo = stateTransferStatusInfo[1] as Hashtable;
                                        _bridgeMembershipController.BridgeCaches = bridgeCaches;
                                        _bridgeMembershipController.BridgeSrcCacheInfo = BridgeSrcCacheInfo;
                                   }
                                   break;
                              }
                    }

                    // Reached for every non-null message id, on both nodes.
                    _queue.HandleBridgeOperation(command, data);
               }
          }

          /// <summary>
          /// This is how a passive node takes over, and it acts only once this node has become
          /// coordinator. It stops queue notifications, starts every replicator and captures the
          /// pending keys for Run to replay. It then refreshes the transfer timer so an inherited
          /// transfer is measured from now, becomes active and starts Run. Finally it republishes
          /// metadata, which now reports IsReplica as false.
          /// </summary>
          private void _cache_MemberLeft(object clusterAddress, object serverAddress, EventContext eventContext)
          {
               if (_cache.IsCoordinator)
               {
                    _queue.UnregisterNotifications();
                    foreach (KeyValuePair<int, BridgeReplicator> kp in _operationReplicators)
                    {
                         kp.Value.Start();
                    }
                    // The keys are captured before StartBridgeThread, so the first Run pass
                    // replays them before dequeuing anything new.
                    PopulatePendingOperationKeys();
                    _stateTransferCorresponder.UpdateStateTransferTimer();
                    _isActive = true;
                    StartBridgeThread();
                    _bridgeMembershipController.OnSrcCacheConnected += OnSrcCacheConnected;
                    _bridgeMembershipController.OnNewSrcCacheConnected += OnNewSrcCacheConnected;

                    _perfStatsColl?.StatsPublisher?.RepublishMetaData();
               }
          }

          /// <summary>
          /// Sends clones of the cache list and the cache info to the passive peer. Then, if any
          /// source cache is connected, it pulses every replicator.
          /// </summary>
          private void OnSrcCacheConnected(ArrayList bridgeSrcCaches, Hashtable bridgeSrcCachesInfo)
          {
               ArrayList srcCacheInfo = new ArrayList();
               srcCacheInfo.Add(bridgeSrcCaches.Clone());
               srcCacheInfo.Add(bridgeSrcCachesInfo.Clone());
               SendMessageToPeerBridgeNode(InterBridgeOpCodes.SetBridgeSrcCaches, srcCacheInfo);
               srcCacheInfo = null;

               if (bridgeSrcCaches.Count > 0)
               {
                    foreach (int id in _operationReplicators.Keys)
                    {
                         BridgeReplicator replicator;
                         if (_operationReplicators.TryGetValue(id, out replicator))
                         {
                              replicator.PulseReplicatorOnCoordinatorConnected();
                         }
                    }
               }
          }

          private void OnNewSrcCacheConnected(ArrayList bridgeSrcCaches, Hashtable bridgeSrcCachesInfo)
          {

          }

          /// <summary>
          /// Returns true when any replicator's target name matches case-insensitively. The lock is
          /// on the dictionary, the same one StartStateTransfer and RemoveCacheFromBridge use.
          /// </summary>
          private bool IsCacheAvailable(string cacheName)
          {
               bool isAvailable = false;
               lock (_operationReplicators)
               {
                    foreach (BridgeReplicator replicator in _operationReplicators.Values)
                    {
                         if (replicator.TargetCacheNameWithAlias.Equals(cacheName, StringComparison.InvariantCultureIgnoreCase))
                         {
                              isAvailable = true;
                              break;
                         }
                    }
               }
               return isAvailable;
          }
          #endregion

          #region Check Cache Space
          /// <summary>
          /// Starts a background checker unless one is already running or the queue latch already
          /// has QueueStatusInitialized set. The check and the flag are both handled under
          /// _sync_mutex, so two enqueuing threads cannot each start a checker.
          /// </summary>
          private void CreateThreadForCheckingSpace()
          {
               lock (_sync_mutex)
               {
                    //Check for thread already running or Queue already intialized
                    if (_isCacheSizeCheckingThreadActive || _queue.StatusLatch.IsAnyBitsSet(BridgeShutDownStatusBit.QueueStatusInitialized))
                    {
                         NCacheLog?.CriticalInfo("Bridge", $"Is Check for size thread active: {_isCacheSizeCheckingThreadActive}, Is queue status initialized: {_queue.StatusLatch.IsAnyBitsSet(BridgeShutDownStatusBit.QueueStatusInitialized)}");
                         return;
                    }


                    _checkForSpaceInBridge = new Thread(PeriodicallyCheckForSpace);
                    _checkForSpaceInBridge.IsBackground = true;
                    _checkForSpaceInBridge.Name = "BridgeSpaceChecker";
                    _checkForSpaceInBridge.Priority = ThreadPriority.Normal;
                    _isCacheSizeCheckingThreadActive = true;
                    _checkForSpaceInBridge.Start();
               }
          }

          /// <summary>
          /// Polls every _cacheSizeCheckingInterval ms while the queue latch shows QueueFull, and
          /// the loop also ends if that bit is cleared elsewhere. When IsSpaceAvailableInBridge
          /// passes, it moves the latch from QueueFull to QueueStatusInitialized, notifies
          /// functional-state subscribers and exits. The finally block always clears the active
          /// flag and the thread field, so a later queue-full can start a new checker.
          /// </summary>
          private void PeriodicallyCheckForSpace()
          {
               try
               {
                    while (_queue.StatusLatch.IsAnyBitsSet(BridgeShutDownStatusBit.QueueFull))
                    {
                         if (IsSpaceAvailableInBridge())
                         {
                              lock (_sync_mutex)
                              {
                                   _queue.StatusLatch.SetStatusBit(BridgeShutDownStatusBit.QueueStatusInitialized, BridgeShutDownStatusBit.QueueFull);
                                   ResuemBridgeActivity();
                              }
                              NCacheLog?.CriticalInfo("Bridge.CheckForSpace", $"Requesting all connected caches to resume replication activity as there is enough space in bridge to entertain new operations.");
                              break;
                         }
                         else
                         {
                              Thread.Sleep(_cacheSizeCheckingInterval);
                         }
                    }
               }
               catch (ThreadAbortException tae){ }
               catch (ThreadInterruptedException te) {}
               catch (Exception e)
               {
                    NCacheLog?.Error("Bridge.CheckForSpace", e.ToString());
               }
               finally
               {
                    lock (_sync_mutex)
                    {
                         _isCacheSizeCheckingThreadActive = false;
                         _checkForSpaceInBridge = null;
                    }
               }
          }

          /// <summary>
          /// Treats the configured queue size as megabytes and the cache size as bytes. For
          /// example, with a size of 1024 and a threshold of 30, using 1000 MB leaves 24 MB free,
          /// so the result is false. At 990 MB used, 34 MB remain and the result is true.
          /// </summary>
          public bool IsSpaceAvailableInBridge()
          {
               bool isAvailable = false;
               long mByte = 1048576;
               if ((_bridgeConfig.QueueConfig.Size * mByte) - _queue.CacheInstance.Size >= _cacheSizeThreshold * mByte)
               {
                    isAvailable = true;
               }
               return isAvailable;
          }

          #endregion

          /// <summary>
          /// Locks the replicators first and then the map. Each entry lists every other
          /// replicator's id; for example, targets A (0), B (1) and C (2) give A→[1,2], B→[0,2] and
          /// C→[0,1]. Two target names that are equal ignoring case make Add throw
          /// ArgumentException.
          /// </summary>
          private void UpdateCacheTargetReplicatorsMap()
          {
               lock (_operationReplicators)
               {
                    lock (_cacheTargetReplicatorsMap)
                    {
                         _cacheTargetReplicatorsMap.Clear();
                         foreach (BridgeReplicator replicator in _operationReplicators.Values)
                         {
                              List<int> targetReplicators = new List<int>();
                              string srcCacheNameWithAlias = replicator.TargetCacheNameWithAlias;
                              foreach (BridgeReplicator innerRep in _operationReplicators.Values)
                              {
                                   if (!innerRep.TargetCacheNameWithAlias.Equals(srcCacheNameWithAlias, StringComparison.CurrentCultureIgnoreCase))
                                   {
                                        targetReplicators.Add(innerRep.ReplicatorId);
                                   }
                              }
                              _cacheTargetReplicatorsMap.Add(srcCacheNameWithAlias, targetReplicators);
                         }
                    }
               }
          }

          /// <summary>
          /// First ends any running transfer that involves the cache, and notifies the source when
          /// the removed cache is the transfer's target. It then removes the first replicator whose
          /// target matches. Breaking right after Remove ensures the dictionary is not enumerated
          /// further once it has changed.
          /// </summary>
          public void RemoveCacheFromBridge(string cacheName)
          {
               if (_stateTransferCorresponder != null)
               {
                    lock (_stateTransferCorresponder)
                    {
                         if (_stateTransferCorresponder.Status == StateTransferStatus.InTransit ||
                                 _stateTransferCorresponder.Status == StateTransferStatus.StartTransfer)
                         {
                              string sourceCacheCompleteName = _stateTransferCorresponder.SourceCacheCompleteName;
                              string targetCacheCompleteName = _stateTransferCorresponder.TargetCacheCompleteName;

                              // The cache counts as part of the transfer if it is either the
                              // source or the target, compared case-insensitively.
                              bool cacheIsPartOfStateTransfer = (sourceCacheCompleteName.Equals(cacheName, StringComparison.InvariantCultureIgnoreCase)) ||
                                             (targetCacheCompleteName.Equals(cacheName, StringComparison.InvariantCultureIgnoreCase));

                              if (cacheIsPartOfStateTransfer)
                              {
                                   if(targetCacheCompleteName.Equals(cacheName, StringComparison.InvariantCultureIgnoreCase))
                                   {
                                        RaiseBridgeToCacheEvent(sourceCacheCompleteName, Common.Enum.BridgeToCacheEventType.CacheRemovedFromBridge);
                                   }
                                   SignalEndOfStateTransfer(true);
                                   if (NCacheLog != null)
                                   {
                                        NCacheLog.CriticalInfo("RemoveCache", $"State transfer stopped between Source Cache '{sourceCacheCompleteName}' and Target Cache '{targetCacheCompleteName}' because '{cacheName}' is being removed from Bridge.");
                                   }
                              }
                         }
                    }
               }

               lock (_operationReplicators)
               {
                    foreach (KeyValuePair<int, BridgeReplicator> repKeyValue in _operationReplicators)
                    {
                         BridgeReplicator replicator = repKeyValue.Value;
                         if (replicator.TargetCacheNameWithAlias.Equals(cacheName, StringComparison.InvariantCultureIgnoreCase))
                         {
                              // Queued keys for this replicator id are cleared before it is
                              // disposed and removed. The map is then rebuilt while the dictionary
                              // lock is still held; UpdateCacheTargetReplicatorsMap takes that
                              // lock again, which is re-entrant.
                              if (_queue != null)
                              {
                                   _queue.ClearReplicatorKeys(replicator.ReplicatorId);
                              }

                              replicator.Dispose(false);
                              _operationReplicators.Remove(repKeyValue.Key);
                              UpdateCacheTargetReplicatorsMap();
                              if (NCacheLog != null)
                              {
                                   NCacheLog.CriticalInfo("RemoveCache", $"Cache '{cacheName}' has been forcefully removed from Bridge '{_bridgeID}'.");
                              }
                              break;
                         }
                    }
               }
          }
          #region IPublisherContextMetaPublisher

          /// <summary>
          /// Implements the metadata interface for the publisher that Start builds with this
          /// Bridge. IsReplica is true on the passive node, and the key joins the internal cache's
          /// monitoring id with ":Bridge", so the cache must exist.
          /// </summary>
          public void PublishMetadata(IMetricsTransporter transporter)
          {
               BridgeMetaData bridgeMeta = new BridgeMetaData()
               {
                    BridgeConfigId = _bridgeConfig.ConfigID,
                    BridgeName = _bridgeConfig.ID,
                    SessionId = _cache.MonitoringId,
                    IsReplica = !IsActiveNode,
                    Server = this.serverNode
               };
               transporter.PublishMetadata($"{_cache.MonitoringId}:Bridge", Common.Monitoring.Version.GetVersion(), bridgeMeta);

           }

          #endregion

          /// <summary>
          /// Null when nobody has subscribed to OnStartStateTransfer; otherwise it returns an array
          /// of the current subscribers.
          /// </summary>
          public Delegate[] StateTransferInvocationList
          {
               get
               {
                    if (_startStateTransferEvent != null)
                         return _startStateTransferEvent.GetInvocationList();

                    return null;
               }
          }

          /// <summary>
          /// Replays the keys captured at takeover. For each key, the distributed key store gives
          /// the replicator ids that still need the operation. The operation and its source name
          /// are then loaded from the cache and enqueued on those replicators, skipping any whose
          /// target is the source. Unresolved keys are collected during the loop and removed only
          /// afterwards, so the store is not changed while it is being read.
          /// </summary>
          private void PopulatePendingOperationsToReplicators()
          {
               try
               {
                    List<string> unresolvedKeys = new List<string>();
                    DistributedDictionaryWrapper<string, Bridging.Queues.ReplicatorsKeyVersion> distQueue = _queue.GetDistributedCacheKeysHandle();
                    foreach (string keyObj in _pendingOperationKeys)
                    {
                         object cacheKey = keyObj;
                         ReplicatorsKeyVersion replicatorsKV;
                         if (distQueue.TryGetValue(keyObj, out replicatorsKV))
                         {
                              ulong version;
                              string sourceCacheCompleteName;
                              BridgeOperation operation;
                              version = _queue.FetchOperationFromCache(cacheKey, out operation, out sourceCacheCompleteName);
                              if (operation != null)
                              {
                                   foreach (int id in replicatorsKV.Replicators)
                                   {
                                        BridgeReplicator operationReplicator;
                                        if (_operationReplicators.TryGetValue(id, out operationReplicator))
                                        {
                                             if (operationReplicator.TargetCacheNameWithAlias == null || !operationReplicator.TargetCacheNameWithAlias.Equals(sourceCacheCompleteName, StringComparison.CurrentCultureIgnoreCase))
                                             {
                                                  operationReplicator.EnqueueOperationForReplication(keyObj, operation.Size, version, sourceCacheCompleteName, 0);
                                             }
                                        }
                                   }
                                   continue;
                              }
                              else unresolvedKeys.Add(keyObj);
                         }
                         else unresolvedKeys.Add(keyObj);
                    }

                    // Keys with no stored entry, or whose operation is no longer in the cache, are
                    // removed from the distributed store, so they are not retried later.
                    if (unresolvedKeys.Count > 0)
                    {
                         foreach (string unresolvedKey in unresolvedKeys)
                         {
                              distQueue.Remove(unresolvedKey);
                         }
                    }
               }
               catch (Exception ex)
               {
                    NCacheLog.Error("PopulatePendingOperationsToReplicators", ex.ToString());
               }
          }

          /// <summary>
          /// Copies the current keys into a new list, so Run works from a snapshot. If an error
          /// occurs midway, the partly filled list stays assigned and Run still replays it.
          /// </summary>
          private void PopulatePendingOperationKeys()
          {
               try
               {
                    _pendingOperationKeys = new ClusteredArrayList();
                    foreach (string key in _queue.GetDistributedCacheKeysHandle().Keys)
                    {
                         _pendingOperationKeys.Add(key);
                    }
               }
               catch (Exception ex)
               {
                    NCacheLog.Error("PopulatePendingOperationKeys", ex.ToString());
               }
          }

          /// <summary>
          /// Skipped in WrapUp. The three-item list is read by index in OnCustomNotification, so
          /// the order of the Add calls is part of the message format.
          /// </summary>
          private void InformPassiveNodeAboutStateTransfer()
          {
               if (_stateTransferCorresponder.Status == StateTransferStatus.WrapUp)
                    return;
               ArrayList stateTransferStatusInfo = new ArrayList(3);
               stateTransferStatusInfo.Add(_stateTransferCorresponder.SourceCacheCompleteName);
               stateTransferStatusInfo.Add(_stateTransferCorresponder.TargetCacheCompleteName);
               stateTransferStatusInfo.Add(_stateTransferCorresponder.ReplicatorIDofSourceCache);
               SendMessageToPeerBridgeNode(InterBridgeOpCodes.SetStateTransferStatus, stateTransferStatusInfo);
          }

          /// <summary>
          /// Skipped in WrapUp. The id list is sent as a new ArrayList copied from
          /// _replicatorInStateTransfer, so later changes on this node do not change the message.
          /// </summary>
          private void InformPassiveNodeAboutStateTransferKeyList()
          {
               if (_stateTransferCorresponder.Status == StateTransferStatus.WrapUp)
                    return;
               ArrayList totalKeyInfo = new ArrayList();
               totalKeyInfo.Add(_stateTransferCorresponder.GetClonedTransferableKeyList());
               totalKeyInfo.Add(new ArrayList(_replicatorInStateTransfer));
               SendMessageToPeerBridgeNode(InterBridgeOpCodes.SetKeyList, totalKeyInfo);
          }

          /// <summary>
          /// Uses a null-conditional call, so nothing is logged while no logger exists.
          /// </summary>
          public void LogBridgeClientConnectivity(string msg)
          {
               NCacheLog?.CriticalInfo("Bridge.CacheNodeConnected", msg);
          }
     }
}
