using System;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Specialized;
using Alachisoft.NCache.Caching.Queries;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Caching.Topologies.Clustered;
using Alachisoft.NCache.Caching.Util;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.FeatureUsageData;
using Alachisoft.NCache.Common.Communication.Exceptions;

namespace Alachisoft.NCache.Caching.CacheLoader
{
    [Serializable]
    internal partial class OutprocCacheStartupLoader : ICacheStartupLoader, IServiceEventListener
    {
        private LoaderRPCService _loaderRPCService = null;

        private CacheLoaderRefresherManager _refresherMgr;

        private readonly string _cacheId = null;

        private readonly ILogger _ncacheLogger;

        private Dictionary<string, LoaderDistInfo> _tagDistMap;

        private LoaderStatus _localLoaderStatus;

        private bool _cacheStartupLoaderStatus = false;

        private bool _inLoaderContext;

        private readonly CacheRuntimeContext _context;

        private readonly object _mutex = new object();

        private readonly Common.CacheLoader.LoaderConfig _localLoaderConfig = null;

        private const string EventBasedDistributionHint = "EventBasedDistributionDataset";

        private Thread _managementThread;

        private bool _loadCache = false;

        private bool _isInterrupted = false;

        private int startupDelay;

        private readonly object _onMgmtThread = new object();

        private bool _startupDelayActive = false;

        private Queue<LoaderEvent> _events = new Queue<LoaderEvent>();

        private readonly Dictionary<string, LoaderSvcHeartbeatTask> _tagHeatBeattasks = new Dictionary<string, LoaderSvcHeartbeatTask>();

        public event EventHandler OnLoaderTaskCompleted;

        /// <summary> 
        /// Initializes a new instance of the StartupLoader.
        /// </summary>
        /// <param name="cacheId"></param>
        /// <param name="configuration"></param>
        /// <param name="context"></param>
        /// <param name="crMgr"></param>
        public OutprocCacheStartupLoader(string cacheId, Common.CacheLoader.LoaderConfig configuration, CacheRuntimeContext context, CacheLoaderRefresherManager crMgr)
        {
            try
            {
                this._context = context;
                _ncacheLogger = context.NCacheLog;
                _tagDistMap = new Dictionary<string, LoaderDistInfo>(StringComparer.InvariantCultureIgnoreCase);

                _refresherMgr = crMgr;

                _loaderRPCService = new LoaderRPCService(IPAddress.Loopback.ToString(), ServiceConfiguration.GetLoaderServicePort, _ncacheLogger);
                _loaderRPCService.RegisterServiceEventLister(this);
                _cacheId = cacheId;

                // Assigned under _mutex because registration and task completion read and write
                // the same config object from other threads while holding this lock.
                lock (_mutex)
                {
                    _localLoaderConfig = configuration;
                }
                if (configuration.Enabled)
                    FeatureUsageCollector.Instance.GetFeature(FeatureEnum.CacheLoader, FeatureEnum.None).UpdateUsageTime();

            }
            catch (ChannelException c)
            {
                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.Const()", c.ToString());
                // A failed connection to the loader service surfaces as a plain Exception, so
                // callers can't tell it apart from other construction failures by type.
                throw new Exception("No connection could be made with the loader server. Cannot load data.");
            }
        }

        public bool ExecuteCacheLoader
        {
            get { return _loadCache; }
            set { _loadCache = value; }
        }

        /// <summary>
        /// Gets the status of the loader.
        /// </summary>
        public bool IsCacheloaderEnabled
        {
            get
            {
                try
                {
                    if (_localLoaderConfig != null)
                    {
                        return _localLoaderConfig.Enabled;
                    }
                }
                catch (Exception e)
                {
                    if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.IsCacheloaderEnabled()", e.ToString());
                }
                return false;
            }
        }

        public bool IsCacheLoaderTaskCompleted
        {
            get
            {
                try
                {
                    // This asks the out-of-process loader service on every read, so each access
                    // costs a round trip. A null or non-status reply is reported as "not
                    // completed".
                    LoaderStatusInfo status = this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.GetLoaderStatus, this._cacheId, null) as LoaderStatusInfo;
                    if (status != null)
                        return status.IsCompleted;
                }
                catch (Exception e)
                {
                    if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.IsCacheLoaderTaskCompleted()", e.ToString());
                    // Only a channel failure is rethrown. Any other error is logged and treated as
                    // "not completed", so callers keep polling instead of failing.
                    if (e.InnerException is ChannelException)
                    {
                        throw new Common.Communication.Exceptions.ChannelException(e.InnerException.Message);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the completed status of the loader task.
        /// </summary>
        public LoaderStatusInfo TaskCompletedStatus
        {
            get
            {
                try
                {
                    // Returns null when the service replies with something other than
                    // LoaderStatusInfo, or when a non-channel error is swallowed below.
                    return this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.GetLoaderStatus, this._cacheId, null) as LoaderStatusInfo;
                }
                catch (Exception e)
                {
                    if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.TaskCompletedStatus()", e.ToString());
                    if (e.InnerException is ChannelException)
                    {
                        throw new Common.Communication.Exceptions.ChannelException(e.InnerException.Message);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets the interrupted status of the loader task.
        /// </summary>
        public bool IsCacheLoaderTaskIntruppted
        {
            get { return this._isInterrupted; }
            set { this._isInterrupted = value; }
        }

        /// <summary>
        /// Gets the running status of the loader.
        /// </summary>
        public bool IsCacheLoaderRunning
        {
            get { return this._cacheStartupLoaderStatus; }
            set { _cacheStartupLoaderStatus = value; }
        }

        /// <summary>
        /// Starts the loader task and start refresher.
        /// </summary>
        public void Start()
        {
            try
            {
                this.StartLoaderManagement();

                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled)
                {
                    if (_inLoaderContext)
                    {
                        _ncacheLogger.CriticalInfo("OutprocStartupLoader.Start()", "Cache Startup Loader started.");
                    }
                    else
                    {
                        _ncacheLogger.CriticalInfo("OutprocStartupLoader.Start()", "Cache Refresher started.");
                    }
                }
            }
            catch (Exception e)
            {
                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.Start()", e.ToString());
            }
        }

        /// <summary>
        /// Starts the loader task.!
        /// If itis called irectly from StartUpLoader or RefresherManager
        /// Then update loaderTagstatus and fire an event.
        /// This call will be made when a taged job is completed successfully or is interrupted.
        /// </summary>
        public void OnTagLoadingTaskCompleted(LoaderStatus loaderStatus, string tag, object userContext)
        {
            object[] commandArg = new object[3];
            commandArg[0] = loaderStatus;
            commandArg[1] = tag;
            commandArg[2] = userContext;

            // Completion work runs on a pool thread so the loader callback returns at once.
            // CompleteTask calls back into the loader service and may regenerate maps under locks.
            Task.Factory.StartNew(() => CompleteTask(commandArg));
        }


        /// <summary>
        /// Callback of loader service.
        /// Transfers control to OnMemberJoin method.
        /// </summary>
        /// <param name="address"></param>
        public void OnMemberJoined(Address address)
        {
            // Membership events that arrive during the startup delay are dropped, not queued. The
            // first map generation after the delay covers the current membership anyway.
            if (_startupDelayActive == false)
            {
                lock (_events)
                {
                    _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.NodeJoined, Argument = address });
                    // Wakes the management thread in Run, which waits on this same queue monitor
                    // whenever the queue is empty.
                    Monitor.Pulse(_events);
                }
            }
        }

        /// <summary>
        /// Callback of loader service.
        /// Transfers control to OnMemberLeave method.
        /// </summary>
        /// <param name="address"></param>
        public void OnMemberLeft(Address address)
        {
            if (_startupDelayActive == false)
            {
                lock (_events)
                {
                    _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.NodeLeft, Argument = address });
                    Monitor.Pulse(_events);
                }
            }
        }

        public void OnAfterMembershipChange()
        {
            // As with join and leave, this event is ignored while the startup delay is running.
            if (_startupDelayActive == false)
            {
                lock (_events)
                {
                    _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.OnAfterMembershipChange });
                    Monitor.Pulse(_events);
                }
            }
        }

        /// <summary>
        /// Stops the running loader task.
        /// </summary>
        public void StopLoader()
        {
            try
            {
                // The service reports a failure as a returned Exception object rather than by
                // throwing. It is rethrown here only so that it is logged by the handler below.
                Exception exc = this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.StopLoader, this._cacheId, null) as Exception;
                if (exc != null)
                    throw exc;
            }
            catch (Exception e)
            {
                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.Stop()", e.ToString());
            }
        }

        /// <summary>
        /// Dispose Startup switch
        /// </summary>
        public void Dispose()
        {
            try
            {
                //Stop the tasks gracefully
                Stop();

                //Stop loader management thread..
                StopLoaderManagement();

                _loaderRPCService = null;


                // Events still queued at dispose time are discarded without being handled.
                if (_events.Count > 0)
                    _events.Clear();
            }
            catch (Exception e)
            {
                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.Dispose()", e.ToString());
            }
        }

        /// <summary>
        /// Stops the startup loader. This loader will stop no matter what loader task is running the cache.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Cleared first so IsCacheLoaderRunning reports false even if stopping the remote
                // loader fails.
                this._cacheStartupLoaderStatus = false;
                this.StopLoader();
                lock (_mutex)
                {
                    // Dictionary.Values is never null, so the loop always runs. Each heartbeat
                    // task is stopped before the map is cleared, so no heartbeat outlives its
                    // entry.
                    if (_tagHeatBeattasks.Values != null)
                    {
                        foreach (LoaderSvcHeartbeatTask hBeatTask in _tagHeatBeattasks.Values)
                        {
                            hBeatTask.Stop();
                        }
                    }
                    _tagHeatBeattasks.Clear();
                }

            }
            catch (Exception e)
            {
                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.Stop()", e.ToString());
            }
        }

        public ArrayList AliveNodes
        {
            get
            {
                // Null for a non-clustered cache. Every multicast helper below skips the cluster
                // call in that case.
#if CLUSTER_LAYER
                if (_context != null && _context.CacheImpl != null && _context.CacheImpl is ClusterCacheBase)
                {
                    return ((ClusterCacheBase)_context.CacheImpl).ActiveServers;
                }
                else
#endif
                {
                    return null;
                }
            }
        }

        public void GenerateDistributionMaps(bool isCoordinator, Address address)
        {
            // Locks on the instance, not _mutex. Map regeneration can be reached from the
            // management thread, completion tasks and service callbacks, and this keeps those runs
            // serialised. The map itself is still guarded separately by _mutex.
            lock (this)
            {
                try
                {
                    // This is a snapshot taken under _mutex, with RefreshNow datasets first. Later
                    // changes to the map do not alter which datasets this pass tries to place.
                    OrderedDictionary unAssignedTags = GetUnassignedTags();

                    // The coordinator distributes every pending dataset, first to itself and then
                    // to other free nodes. A non-coordinator only ever claims one dataset for
                    // itself; see the break below.
                    if (isCoordinator)
                    {
                        if (unAssignedTags != null && unAssignedTags.Count > 0)
                        {
                            //Assign un assigned tags to available nodes ..............
                            IDictionaryEnumerator denumerator = unAssignedTags.GetEnumerator();
                            while (denumerator.MoveNext())
                            {
                                string tag = denumerator.Key.ToString();
                                LoaderDistInfo unAssignedTag = denumerator.Value as LoaderDistInfo;
                                // Tracks whether the current attempt was aimed at the coordinator,
                                // so the catch below knows whether a non-coordinator fallback is
                                // still worth trying.
                                bool isCoordinatorNode = true;

                                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("OutprocStartupLoader.GenerateDistributionMaps()", "Pending dataset: " + tag);
                                try
                                {
                                    //1. try  assigning data loadig job to myself ................
                                    if (CheckIfIAmFree() && CanIBeginFreshLoading())
                                    {
#if CLUSTER_LAYER
                                        if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("OutprocStartupLoader.GenerateDistributionMaps()", "Dataset: " + tag + " is assgined to coordinator node IP Address: " + ((ClusterCacheBase)_context.CacheImpl).Cluster.LocalAddress?.ToString());
                                        if (_context.CacheImpl != null && _context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null)
                                        {
                                            Address myAddress = ((ClusterCacheBase)_context.CacheImpl).Cluster.LocalAddress;
                                            unAssignedTag.AssignedNode = myAddress;
                                            unAssignedTag.TagLoaderStatus = LoaderStatus.Assigned;
                                            this.UpdateDistributionMap(tag, unAssignedTag);
                                        }
#endif
                                    }
                                    else //2. Try assigning data loading job to any non-coordinator node ..................
                                    {
                                        // Cleared before the fallback, so an exception thrown
                                        // inside TryNonCoordinatorNode is not retried a second
                                        // time by the catch below.
                                        isCoordinatorNode = false;
                                        TryNonCoordinatorNode(tag, unAssignedTag);
                                    }
                                }
                                catch (ThreadInterruptedException) { }
                                catch (Exception e)
                                {
                                    if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.GenerateDistributionMaps()", "Coordinator : " + isCoordinatorNode + " " + e.Message);

                                    //If assigning the dataset to the coordinator failed, try a non-coordinator node instead.
                                    if (isCoordinatorNode) { TryNonCoordinatorNode(tag, unAssignedTag); }
                                }
                            }

                            // Starts loading whatever was just assigned to this node, then writes
                            // the resulting status, such as InProgress or a reset to NotStarted,
                            // back into the map before it is broadcast.
                            TagLoaderInfo tagLoaderInfo = TryRegisteringLoaderWithLoaderSvc();
                            if (tagLoaderInfo != null)
                                UpdateDistributionMap(tagLoaderInfo.Tag, tagLoaderInfo.LoaderDistInfo);

                            CacheLoaderOperation opertion = new CacheLoaderOperation();
                            opertion.LoaderType = MessageType.LOADER_REPLICATION;
                            opertion.TagDistMap = this._tagDistMap;
                            // The whole map goes to every alive node. Replies of type
                            // TagLoaderInfo are merged back in by UpdateMapClusterwide.
                            UpdateMapClusterwide(opertion);
                        }
                        else
                        {
                            // AllTagsLoaded is false for an empty map, so an empty map never ends
                            // the loader here.
                            if (AllTagsLoaded())
                            {
                                if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled)
                                    _ncacheLogger.Debug("All datasets status have been marked completed.");

                                // A non-null address means this pass was started by a node
                                // joining. The joiner gets the final map directly so it also sees
                                // every dataset as completed.
                                if (address != null)
                                {
                                    // The pause is presumably there to give the newly joined node
                                    // time to finish joining before the map is sent to it.
                                    Thread.Sleep(2000);

                                    CacheLoaderOperation opertion = new CacheLoaderOperation();
                                    opertion.LoaderType = MessageType.LOADER_REPLICATION;
                                    opertion.TagDistMap = this._tagDistMap;
                                    this.UpdateMapOnServer(address, opertion);
                                }
                                //Indicate that data loading job is completed on all the nodes...
                                lock (_events)
                                {
                                    _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.LoaderFinished });
                                    Monitor.Pulse(_events);
                                }

                                //Call Stop from here as to avoid timing sequnce from generating maps
                                //after all tag loading is completed..Stop loader Management thread.
                                Stop();
                            }
                            else if (this._tagDistMap != null && this._tagDistMap.Count > 0)
                            {
                                foreach (string tag in this._tagDistMap.Keys)
                                {
                                    // Nothing is left to assign, but work is still running or
                                    // interrupted elsewhere. This only logs, and the next event
                                    // will trigger another pass.
                                    if (this._tagDistMap[tag].TagLoaderStatus != LoaderStatus.Completed && _ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("Dataset: " + tag + " is not completed with LoaderStatus::: " + this._tagDistMap[tag].TagLoaderStatus.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        if (unAssignedTags != null && unAssignedTags.Count > 0)
                        {
                            //Assign un assigned tags to available nodes ..............
                            IDictionaryEnumerator denumerator = unAssignedTags.GetEnumerator();
                            while (denumerator.MoveNext())
                            {
                                string tag = denumerator.Key.ToString();
                                LoaderDistInfo unAssignedTag = denumerator.Value as LoaderDistInfo;
                                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("OutprocStartupLoader.GenerateDistributionMaps()", "Pending dataset: " + tag);

                                //Check Me free...
                                if (CheckIfIAmFree() && CanIBeginFreshLoading())
                                {
                                    //Tag available
                                    Address myAddress = new Address(_context.Render.IPAddress ?? null, 0);
                                    unAssignedTag.AssignedNode = myAddress;
                                    //Update status
                                    unAssignedTag.TagLoaderStatus = LoaderStatus.Assigned;
                                    this.UpdateDistributionMap(tag, unAssignedTag);
                                }
                                else
                                {
                                    //No tag available
                                    break;
                                }

                                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("OutprocStartupLoader.GenerateDistributionMaps()", "Dataset: " + tag + " is assgined to node IP Address: " + _context.Render.IPAddress?.ToString());
                                // Leaves after claiming the first, highest-priority dataset, so
                                // any other pending datasets wait for later passes.
                                break;
                            }


                            // Runs even when nothing was claimed. In that case GetTagAssignedToMe
                            // finds nothing, and the else branch of the registration may stop the
                            // loader if everything is complete.
                            TagLoaderInfo tagLoaderInfo = TryRegisteringLoaderWithLoaderSvc();
                            if (tagLoaderInfo != null)
                                UpdateDistributionMap(tagLoaderInfo.Tag, tagLoaderInfo.LoaderDistInfo);
                        }
                        else if (AllTagsLoaded())
                        {
                            if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled)
                                _ncacheLogger.Debug("All datasets status have been marked completed.");

                            // In a cluster, only the coordinator announces the end and stops.
                            // Other nodes wait for the coordinator's final map.
#if CLUSTER_LAYER
                            if (_context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null)
                            {
                                if (((ClusterCacheBase)_context.CacheImpl).Cluster.IsCoordinator)
                                {
                                    //Indicate that data loading job is completed on all the nodes...
                                    lock (_events)
                                    {
                                        _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.LoaderFinished });
                                        Monitor.Pulse(_events);
                                    }

                                    Stop();
                                }
                            }
                            else
#endif
                            {
                                //Indicate that data loading job is completed on all the nodes...
                                lock (_events)
                                {
                                    _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.LoaderFinished });
                                    Monitor.Pulse(_events);
                                }

                                Stop();
                            }
                        }
                        else if (this._tagDistMap != null && this._tagDistMap.Count > 0)
                        {
                            foreach (string tag in this._tagDistMap.Keys)
                            {
                                if (this._tagDistMap[tag].TagLoaderStatus != LoaderStatus.Completed && _ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("Dataset: " + tag + " is not completed with LoaderStatus::: " + this._tagDistMap[tag].TagLoaderStatus.ToString());
                            }
                        }
                    }
                }
                catch (ThreadAbortException) { }
                catch (ThreadInterruptedException) { }
                catch (Exception e)
                {
                    if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.GenerateDistributionMaps()", e.Message);
                }
            }
        }

        /// <summary>
        /// Retrive QueryResultSet from the loader service.
        /// </summary>
        /// <returns></returns>
        public IDictionary<String, Runtime.CacheLoader.RefreshPreference> GetRefreshedDatasets()
        {
            // The request carries the fixed event-based hint tag and every known dataset with its
            // user context. This lets the loader service work out which datasets need a refresh.
            Common.CacheLoader.LoaderConfig requestConfig = _localLoaderConfig.Clone() as Common.CacheLoader.LoaderConfig;
            requestConfig.Tag = EventBasedDistributionHint;
            requestConfig.TagList = new Dictionary<string, object>();
            IDictionary<String, Runtime.CacheLoader.RefreshPreference> queryResultSet = null;

            foreach (KeyValuePair<string, LoaderDistInfo> distInfo in this._tagDistMap)
            {
                requestConfig.TagList.Add(distInfo.Key, distInfo.Value.UserContext);

            }
            // Asks nothing when the service is busy. A null reply, meaning the service is
            // unreachable or gave no answer, returns null; a busy service returns null too, as no
            // result set is fetched.
            object isLoaderServerFree = this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.IsLoaderServerFree, null, null);
            if (isLoaderServerFree == null) return null;
            if ((bool)isLoaderServerFree)
                queryResultSet = this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.GetRefreshedDatasets, this._cacheId, requestConfig) as IDictionary<String, Runtime.CacheLoader.RefreshPreference>;

            return queryResultSet;
        }

        /// <summary>
        /// Loads the readyJobs that are added or updated on every refresh interval.
        /// Should be called on event OnMemberLeft. The dataset count may be uncertain.
        /// </summary>
        /// <param name="newJobs"></param>
        /// <param name="inLoaderContext"></param>
        public IList<string> LoadNewDatasets(IDictionary<string, LoaderRefresherDatasetJob> newJobs, bool inLoaderContext)
        {
            // Recorded here because Run reads it to decide whether to apply the startup delay and
            // which log messages to write.
            this._inLoaderContext = inLoaderContext;
            IList<string> newDatasets = new List<string>();

            lock (_mutex)
            {
                if (this._tagDistMap == null)
                    _tagDistMap = new Dictionary<string, LoaderDistInfo>(StringComparer.InvariantCultureIgnoreCase);

                // newJobs is locked because the refresher manager may be filling it while this
                // method reads it.
                lock (newJobs)
                {
                    foreach (KeyValuePair<string, LoaderRefresherDatasetJob> job in newJobs)
                    {
                        // Datasets not seen before are added as NotStarted with no node assigned,
                        // which makes them candidates for the next distribution pass.
                        if (!_tagDistMap.ContainsKey(job.Key))
                        {
                            LoaderDistInfo loaderInfo = new LoaderDistInfo(LoaderStatus.NotStarted, null, null);
                            loaderInfo.ToLoad = job.Value.LoadAtStartUp;
                            loaderInfo.RefreshOnce = job.Value.RefreshOnce;
                            loaderInfo.Preference = job.Value.Preference;
                            _tagDistMap.Add(job.Key, loaderInfo);
                            newDatasets.Add(job.Key);
                        }
                        else if (IsTagLoaded(job.Key))
                        {
                            LoaderDistInfo loaderInfo = _tagDistMap[job.Key];
                            loaderInfo.TagLoaderStatus = LoaderStatus.NotStarted;
                            loaderInfo.AssignedNode = null;
                            loaderInfo.RefreshOnce = job.Value.RefreshOnce;
                            loaderInfo.ToLoad = job.Value.LoadAtStartUp;
                            loaderInfo.Preference = job.Value.Preference;
                            newDatasets.Add(job.Key);
                        }
                        else
                        {
                            // The remaining datasets, those that are Completed or Interrupted, are
                            // left as they are and only logged. They are not added to the returned
                            // list.
                            String message = " Dataset: " + job.Key + " cannot be refreshed now as the previous job for this dataset has not been completed yet.";
                            if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("CacheRefresherManager.LoadNewDatasets()", message);
                        }

                    }
                }

                lock (_events)
                {
                    // The event is queued even when no dataset was accepted. The argument is a
                    // comma-separated list of names, and is empty in that case.
                    _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.TagsAdded, Argument = String.Join(",", newDatasets) });
                    Monitor.Pulse(_events);
                }

            }
            return newDatasets;

        }

        /// <summary>
        /// Tells weather the Tag is ready to load or not.
        /// </summary>
        /// <returns></returns>
        private bool IsTagLoaded(string name)
        {
            bool isTagLoaded = false;
            // Ready once its last job has Completed or was Interrupted; a dataset still NotStarted,
            // Assigned or InProgress is not queued again.
            if (_tagDistMap.ContainsKey(name) && (_tagDistMap[name].TagLoaderStatus == LoaderStatus.Completed || _tagDistMap[name].TagLoaderStatus == LoaderStatus.Interrupted))
            {
                isTagLoaded = true;
            }
            return isTagLoaded;
        }

        /// <summary>
        /// Returns true if tag completed status is completed. If all data loading job are completed all nodes in a clustaer
        /// Returns false even if a single data loading job is not completed yet.
        /// </summary>
        /// <returns></returns>
        private bool AllTagsLoaded()
        {
            lock (_mutex)
            {
                // An empty or missing map gives false, so "all loaded" needs at least one dataset.
                if (this._tagDistMap != null && this._tagDistMap.Count > 0)
                {
                    bool allTagsLoaded = true;
                    foreach (string tag in this._tagDistMap.Keys)
                    {
                        // The loop keeps going after the first miss. The result is the same either
                        // way; it only costs a full scan.
                        if (this._tagDistMap[tag].TagLoaderStatus != LoaderStatus.Completed) { allTagsLoaded = false; }
                    }
                    return allTagsLoaded;
                }
            }
            return false;
        }

        /// <summary>
        /// Register loaders with loader service with available load tags.
        /// </summary>
        private TagLoaderInfo TryRegisteringLoaderWithLoaderSvc()
        {
            TagLoaderInfo taggedLoaderInfo = null;
            try
            {
                // The clustered path uses the cluster's local address. A standalone cache uses the
                // renderer IP with port 0. Matching in GetTagAssignedToMe compares IP only.
#if CLUSTER_LAYER
                if (_context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null)
                {
                    taggedLoaderInfo = GetTagAssignedToMe(((ClusterCacheBase)_context.CacheImpl).Cluster.LocalAddress);
                }
                else
#endif
                {
                    taggedLoaderInfo = GetTagAssignedToMe(new Address(_context.Render.IPAddress ?? null, 0));
                }

                if (taggedLoaderInfo != null && !string.IsNullOrEmpty(taggedLoaderInfo.Tag))
                {
                    if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Info("OutprocStartupLoader.RegisterLoader()", "Registering with loader service by dataset: " + taggedLoaderInfo?.ToString());

                    // Without a cache id or config nothing can be registered. The dataset is
                    // handed back as NotStarted with no owner, so the caller's map update frees
                    // it.
                    if (this._cacheId == null || this._localLoaderConfig == null)
                    {
                        taggedLoaderInfo.LoaderDistInfo.AssignedNode = null;
                        taggedLoaderInfo.LoaderDistInfo.TagLoaderStatus = LoaderStatus.NotStarted;

                        return taggedLoaderInfo;
                    }


                    // A non-empty Tag means this node's loader is already busy with a dataset, so
                    // nothing new is registered. The method then returns the entry unchanged.
                    if (string.IsNullOrEmpty(_localLoaderConfig.Tag))
                    {
                        // The config is claimed before the loader service is asked. Every failure
                        // path below has to clear Tag again, or the node would look permanently
                        // busy.
                        lock (_mutex)
                        {
                            this._localLoaderConfig.Tag = taggedLoaderInfo.Tag;
                            this._localLoaderConfig.ToLoad = taggedLoaderInfo.LoaderDistInfo.ToLoad;
                            this._localLoaderConfig.UserContext = taggedLoaderInfo.LoaderDistInfo.UserContext;
                            this._localLoaderStatus = LoaderStatus.Assigned;
                        }

                        object free = this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.IsLoaderServerFree, null, null);
                        // An unreachable or busy service releases the dataset back to NotStarted.
                        // Setting the local status to Completed marks this node as having no job
                        // in hand.
                        if (free == null)
                        {
                            taggedLoaderInfo.LoaderDistInfo.AssignedNode = null;
                            taggedLoaderInfo.LoaderDistInfo.TagLoaderStatus = LoaderStatus.NotStarted;
                            this._localLoaderStatus = LoaderStatus.Completed;
                            this._localLoaderConfig.Tag = string.Empty;

                            return taggedLoaderInfo;
                        }
                        if ((bool)free == false)
                        {
                            taggedLoaderInfo.LoaderDistInfo.AssignedNode = null;
                            taggedLoaderInfo.LoaderDistInfo.TagLoaderStatus = LoaderStatus.NotStarted;
                            this._localLoaderStatus = LoaderStatus.Completed;
                            this._localLoaderConfig.Tag = string.Empty;

                            return taggedLoaderInfo;
                        }

                        UpdateLoaderConfig();
                        // Registration failures come back as a returned Exception. An interruption
                        // is not treated as a failure here.
                        Exception e = this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.RegisterLoader, this._cacheId, this._localLoaderConfig) as Exception;
                        if (e != null && !(e is ThreadInterruptedException))
                        {
                            if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.RegisterLoader()", e.Message);

                            taggedLoaderInfo.LoaderDistInfo.AssignedNode = null;
                            taggedLoaderInfo.LoaderDistInfo.TagLoaderStatus = LoaderStatus.NotStarted;
                            this._localLoaderStatus = LoaderStatus.Completed;
                            this._localLoaderConfig.Tag = string.Empty;

                            lock (_events)
                            {
                                // A failed registration is reported as TagCompleted so that the
                                // coordinator's event loop runs a new pass and can hand the
                                // dataset to another node.
                                _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.TagCompleted, Argument = taggedLoaderInfo.Tag });
                                Monitor.Pulse(_events);
                            }

                            return taggedLoaderInfo;
                        }

                        // InProgress is written into the local map before the heartbeat starts, so
                        // a concurrent pass cannot assign this dataset to another node.
                        UpdateDistributionMap(taggedLoaderInfo.Tag, LoaderStatus.InProgress);

                        LoaderSvcHeartbeatTask taskTester = new LoaderSvcHeartbeatTask(_context, taggedLoaderInfo.Tag);
                        taskTester.Start();
                        lock (_mutex)
                        {
                            // Dictionary.Add throws on a duplicate tag. A heartbeat entry for this
                            // dataset must have been removed by CompleteTask or Stop before the
                            // dataset is registered again.
                            this._tagHeatBeattasks.Add(taggedLoaderInfo.Tag, taskTester);
                        }


#if CLUSTER_LAYER
                        if (_context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null)
                        {
                            taggedLoaderInfo.LoaderDistInfo.AssignedNode = ((ClusterCacheBase)_context.CacheImpl).Cluster.LocalAddress;
                            taggedLoaderInfo.LoaderDistInfo.TagLoaderStatus = LoaderStatus.InProgress;
                            return taggedLoaderInfo;
                        }
#endif

                        taggedLoaderInfo.LoaderDistInfo.AssignedNode = new Address(_context.Render.IPAddress ?? null, 0);
                        taggedLoaderInfo.LoaderDistInfo.TagLoaderStatus = LoaderStatus.InProgress;
                        return taggedLoaderInfo;
                    }
                }
                else
                {
                    // Nothing is assigned to this node. If every dataset is done, the coordinator,
                    // or a standalone cache, stops the loader.
                    if (AllTagsLoaded())
                    {
#if CLUSTER_LAYER
                        if (_context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null)
                        {
                            if (((ClusterCacheBase)_context.CacheImpl).Cluster.IsCoordinator)
                                Stop();
                        }
                        else
#endif
                        {
                            Stop();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled)
                    _ncacheLogger.Error("OutprocStartupLoader.RegisterLoader()", e.ToString());


                // On an unexpected error the dataset is marked Interrupted with no owner, and a
                // TagCompleted event is queued so that another pass reassigns it. The exception is
                // then rethrown to the caller.
                if (taggedLoaderInfo != null && !string.IsNullOrEmpty(taggedLoaderInfo.Tag))
                {
                    this._localLoaderStatus = LoaderStatus.NotStarted;
                    this._localLoaderConfig.Tag = string.Empty;

                    UpdateDistributionMap(taggedLoaderInfo.Tag, new LoaderDistInfo(LoaderStatus.Interrupted, null, null));
                    lock (_events)
                    {
                        _events.Enqueue(new LoaderEvent() { Event = LoaderEvent.EventType.TagCompleted, Argument = taggedLoaderInfo.Tag });
                        Monitor.Pulse(_events);
                    }
                }
                throw e;
            }
            return taggedLoaderInfo;
        }

        private void UpdateMapClusterwide(CacheLoaderOperation loaderOpertion)
        {
            // 94 is the cluster operation code that carries loader operations. The receiving nodes
            // must dispatch the same code.
#if CLUSTER_LAYER
            Function function = new Function((byte)94, loaderOpertion);

            if (_context != null && _context.CacheImpl != null && _context.CacheImpl is ClusterCacheBase && this.AliveNodes != null)
            {
                Alachisoft.NGroups.Util.RspList rspList = ((ClusterCacheBase)_context.CacheImpl).Cluster.Multicast(this.AliveNodes, function, (byte)ResponseMode.GET_ALL, false);
                if (rspList != null)
                {
                    // Only TagLoaderInfo replies are kept. Each one tells the coordinator what a
                    // remote node did with its assignment.
                    IList results = ClusterHelper.GetAllNonNullRsp(rspList, typeof(TagLoaderInfo));
                    if (results != null)
                    {
                        foreach (object result in results)
                        {
                            TagLoaderInfo taggedinfo = ((Alachisoft.NGroups.Util.Rsp)result).Value as TagLoaderInfo;
                            if (taggedinfo != null)
                                UpdateDistributionMap(taggedinfo.Tag, taggedinfo.LoaderDistInfo);
                        }
                    }
                }
            }
#endif
        }

        private void UpdateMapOnServer(Address server, CacheLoaderOperation loaderOpertion)
        {
#if CLUSTER_LAYER
            Function function = new Function((byte)94, loaderOpertion);

            if (_context != null && _context.CacheImpl != null && _context.CacheImpl is ClusterCacheBase && this.AliveNodes != null)
            {
                // A direct send to a single node, used for the node that just joined. Any
                // TagLoaderInfo it sends back is merged into the map the same way as multicast
                // replies.
                TagLoaderInfo taggedinfo = ((ClusterCacheBase)_context.CacheImpl).Cluster.SendMessage(server, function, (byte)ResponseMode.GET_ALL, false, Alachisoft.NCache.Common.Enum.Priority.Normal) as TagLoaderInfo;
                if (taggedinfo != null)
                    UpdateDistributionMap(taggedinfo.Tag, taggedinfo.LoaderDistInfo);
            }
#endif
        }

        /// <summary>
        /// Replicates the ready refresher jobs map to all alive nodes of the cluster.
        /// </summary>
        /// <param name="readyJobs"></param>
        public void UpdateReadyJobsMapClusterWide(IDictionary<string, LoaderRefresherDatasetJob> readyJobs)
        {
            CacheLoaderOperation opertion = new CacheLoaderOperation();
            opertion.LoaderType = MessageType.READY_JOB_REPLICATION;
            // A copy is sent, so later changes to the caller's dictionary don't affect what is
            // replicated.
            opertion.ReadyJobsMap = new Dictionary<string, LoaderRefresherDatasetJob>(readyJobs);
#if CLUSTER_LAYER
            Function function = new Function((byte)94, opertion);

            if (_context != null && _context.CacheImpl != null && _context.CacheImpl is ClusterCacheBase && this.AliveNodes != null)
            {
                Alachisoft.NGroups.Util.RspList rspList = ((ClusterCacheBase)_context.CacheImpl).Cluster.Multicast(this.AliveNodes, function, (byte)ResponseMode.GET_ALL, false);
                if (rspList != null)
                {
                    IList results = ClusterHelper.GetAllNonNullRsp(rspList, typeof(bool));
                    if (results != null)
                    {
                        foreach (object result in results)
                        {
                            if (((bool)((Alachisoft.NGroups.Util.Rsp)result).Value) == true && _ncacheLogger != null && _ncacheLogger.IsDebugEnabled)
                                _ncacheLogger.Debug("OutprocStartupLoader.UpdateReadyJobsMapClusterWide() ", "Fresh RefresherJobsMap was succesfully dilivered");

                        }
                    }
                }
            }
#endif
        }

        /// <summary>
        /// Updates distribution map.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="loaderDistInfo"></param>
        private void UpdateDistributionMap(string tag, LoaderDistInfo loaderDistInfo)
        {
            if (tag == null || loaderDistInfo == null) return;
            lock (_mutex)
            {
                // Unknown datasets are ignored, so replies and completions cannot add entries.
                // Only LoadNewDatasets and a full coordinator map can.
                if (_tagDistMap != null && _tagDistMap.ContainsKey(tag))
                {
                    _tagDistMap[tag].TagLoaderStatus = loaderDistInfo.TagLoaderStatus;
                    _tagDistMap[tag].AssignedNode = loaderDistInfo.AssignedNode;
                    // An Interrupted update has no user context or load flag of its own, so the
                    // existing values are kept for when the dataset is reassigned.
                    if (loaderDistInfo.TagLoaderStatus != LoaderStatus.Interrupted)
                    {
                        _tagDistMap[tag].UserContext = loaderDistInfo.UserContext;
                        _tagDistMap[tag].ToLoad = loaderDistInfo.ToLoad;
                    }
                }
            }
        }

        /// <summary>
        /// Updates distribution map.
        /// Only updates status.
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="loaderStatus"></param>
        private void UpdateDistributionMap(string tag, LoaderStatus loaderStatus)
        {
            if (tag == null)
                return;

            lock (_mutex)
            {
                if (_tagDistMap != null && _tagDistMap.ContainsKey(tag))
                {
                    _tagDistMap[tag].TagLoaderStatus = loaderStatus;
                }
            }
        }

        private void TryNonCoordinatorNode(string tag, LoaderDistInfo loaderDistInfo)
        {
            //Try Assigning to other free node..
#if CLUSTER_LAYER
            Address freeAddress = GetFreeNode();
            if (freeAddress != null)
            {
                // The target node is asked directly before it is assigned. If it refuses, the
                // dataset stays unassigned until the next pass.
                if (AreYouAvailable(freeAddress))
                {
                    if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("OutprocStartupLoader.GenerateDistributionMaps()", "Dataset: " + tag + " is assgined to non-coordinator node IP Address: " + freeAddress?.ToString());
                    loaderDistInfo.AssignedNode = freeAddress;
                    loaderDistInfo.TagLoaderStatus = LoaderStatus.Assigned;
                    UpdateDistributionMap(tag, loaderDistInfo);
                }
            }
            else
            {
                if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled) _ncacheLogger.Debug("OutprocStartupLoader.GenerateDistributionMaps()", "No non-coordinator node is currently free");
            }
#endif
        }

        /// <summary>
        /// Tells weather Local loader server is free
        /// </summary>
        /// <returns></returns>
        private bool CanIBeginFreshLoading()
        {
            // Free unless a dataset is already assigned to this node: it takes one dataset at a
            // time, and the next once the previous has completed or been released.
            if (this._localLoaderStatus != LoaderStatus.Assigned)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns false if the loader server is busy, no dataset is known,
        /// or a dataset assigned to me has not been started yet.
        /// </summary>
        /// <returns></returns>
        private bool CheckIfIAmFree()
        {
            // A null reply, meaning the service is unreachable, counts as busy.
            object free = this._loaderRPCService.ExecuteCommandOnLoaderServer(MethodType.IsLoaderServerFree, null, null);
            if (free == null) return false;
            if ((bool)free == false) return false;

            lock (_mutex)
            {
                if (this._tagDistMap == null || this._tagDistMap.Count <= 0) return false;

                IList<string> tags = _tagDistMap.Keys.ToList<string>();
                if (tags.Count == 0) return false;
#if CLUSTER_LAYER
                if (_context.CacheImpl != null && _context.CacheImpl is ClusterCacheBase)
                {
                    foreach (string tag in tags)
                    {
                        if (!(_context.CacheImpl is ClusterCacheBase) || ((ClusterCacheBase)_context.CacheImpl).Cluster == null) return false;
                        // Something already Assigned to this node but not yet started means it is
                        // not free, even if the service is idle. This stops it from claiming two
                        // datasets.
                        if (_tagDistMap[tag].AssignedNode != null && _tagDistMap[tag].AssignedNode.Equals(((ClusterCacheBase)_context.CacheImpl).Cluster.LocalAddress) && _tagDistMap[tag].TagLoaderStatus == LoaderStatus.Assigned)
                            return false;
                    }
                }
#endif
            }
            return true;
        }

        /// <summary>
        /// Gets the node that is online and not running any load task.
        /// </summary>
        /// <returns></returns>
        private Address GetFreeNode()
        {
            if (this.AliveNodes != null && this.AliveNodes.Count > 0)
            {
                lock (_mutex)
                {
                    if (this._tagDistMap != null && this._tagDistMap.Count > 0)
                    {
                        foreach (Address aliveNode in this.AliveNodes)
                        {
                            bool isFree = true;

                            foreach (KeyValuePair<string, LoaderDistInfo> distMap in _tagDistMap)
                            {
                                // Completed, NotStarted and Interrupted entries don't hold a node.
                                // Only Assigned and InProgress do.
                                if (distMap.Value.TagLoaderStatus == LoaderStatus.InProgress || distMap.Value.TagLoaderStatus == LoaderStatus.Assigned)
                                {
                                    if (distMap.Value.AssignedNode != null && distMap.Value.AssignedNode.Equals(aliveNode))
                                        isFree = false;
                                }
                            }

                            // The local node is skipped by IP address. That makes this the
                            // non-coordinator fallback. The first free node found in ActiveServers
                            // order wins.
#if CLUSTER_LAYER
                            if (isFree && !aliveNode.IpAddress.Equals(((ClusterCacheBase)_context.CacheImpl).Cluster.LocalAddress.IpAddress))
                            {
                                if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled) _ncacheLogger.Debug("OutprocStartupLoader.GenerateDistributionMaps()", "The non-coordinator node with IP Address: " + aliveNode + " is available for assigning dataset.");
                                return aliveNode;
                            }
#endif
                        }
                    }
                }
            }
            return null;
        }


        private OrderedDictionary GetUnassignedTags()
        {
            OrderedDictionary unAssignedTags = new OrderedDictionary();
            lock (_mutex)
            {
                foreach (KeyValuePair<string, LoaderDistInfo> entry in _tagDistMap)
                {
                    if (entry.Value.TagLoaderStatus == LoaderStatus.NotStarted || entry.Value.TagLoaderStatus == LoaderStatus.Interrupted)
                    {
                        // RefreshNow datasets go to the front, so the distribution loop handles
                        // them first. Among several RefreshNow entries, the last one inserted
                        // comes first.
                        if (entry.Value.Preference == Runtime.CacheLoader.RefreshPreference.RefreshNow)
                            unAssignedTags.Insert(0, entry.Key, entry.Value);
                        else
                            unAssignedTags.Add(entry.Key, entry.Value);
                    }
                }
            }
            return unAssignedTags;
        }

        /// <summary>
        /// Notifies the data loading job is completed on a node...
        /// Writes current completed job status to distribution map
        /// </summary>
        /// <param name="state"></param>
        private void CompleteTask(object state)
        {
            object[] datasetDetail = state as object[];
            LoaderStatus status = (LoaderStatus)datasetDetail[0];
            string completedTag = datasetDetail[1] as string;
            object context = datasetDetail[2];
            try
            {


                // Tag is cleared and the status stored first, so this node looks free again before
                // the map is regenerated below.
                lock (_mutex)
                {
                    if (_localLoaderConfig != null)
                        this._localLoaderConfig.Tag = null;
                    this._localLoaderStatus = status;
                    if (this._tagHeatBeattasks.ContainsKey(completedTag))
                    {
                        LoaderSvcHeartbeatTask hearbeatTask = this._tagHeatBeattasks[completedTag];
                        if (hearbeatTask != null)
                        {
                            try
                            {
                                hearbeatTask.Stop();
                            }
                            catch (ThreadAbortException)
                            {
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            catch (Exception e)
                            {
                                if (_ncacheLogger != null) _ncacheLogger.Error("OutprocStartupLoader.CompleteTask()", e.ToString());
                            }
                        }
                        // Removed even when Stop threw, so a later registration of the same
                        // dataset can add a new heartbeat.
                        this._tagHeatBeattasks.Remove(completedTag);

                    }
                }

                //Stop loader server
                StopLoader();

                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.CriticalInfo("OutprocStartupLoader.OnTagLoadingTaskCompleted()", "Dataset: " + completedTag + "  ::: LoaderStatus: " + status.ToString());

#if CLUSTER_LAYER
                if (_context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null)
                {
                    Address myAddress = ((ClusterCacheBase)_context.CacheImpl).Cluster.LocalAddress;

                    //Update local status..............
                    UpdateDistributionMap(completedTag, new LoaderDistInfo(status, myAddress, context));

                    //This breach is to update the state of the loader even if a data loader job is interrupted due to shutdown request
                    //Generate a new map after update
                    //Will will retry for such a job..
                    if (((ClusterCacheBase)_context.CacheImpl).Cluster.IsCoordinator) { GenerateDistributionMaps(true, null); }

                    //Nofity change to other nodes...
                    CacheLoaderOperation opertion = new CacheLoaderOperation();
                    opertion.LoaderType = MessageType.LOADER_STATUS_REPLICATION;
                    // Only the one changed entry is replicated, unlike the full-map
                    // LOADER_REPLICATION sent from GenerateDistributionMaps.
                    opertion.TagDistMap.Add(completedTag, new LoaderDistInfo(status, myAddress, context));
                    UpdateMapClusterwide(opertion);
                }
                else
#endif
                {
                    Address myAddress = new Address(_context.Render.IPAddress ?? null, 0);

                    UpdateDistributionMap(completedTag, new LoaderDistInfo(status, myAddress, context));
                    // A standalone cache has no coordinator, so it schedules its own next dataset.
                    GenerateDistributionMaps(false, null);
                }


            }
            catch (Exception ex)
            {
                if (_ncacheLogger != null) _ncacheLogger.Error("OutprocStartupLoader.OnTagLoadingTaskCompleted()", ex.ToString());
            }
        }

        /// <summary>
        /// Update my local distribution map with the map recieved from coordinator node.
        /// can be accepted without any condition.
        /// </summary>
        /// <param name="freshMap"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        private bool UpdateMyLocalDistributionMap(Dictionary<string, LoaderDistInfo> freshMap, Address source)
        {
            bool requestFromCoordinator = false;
            bool amICoordinator = false;
#if CLUSTER_LAYER
            if (_context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null)
            {
                if (((ClusterCacheBase)_context.CacheImpl).Cluster.Coordinator != null && ((ClusterCacheBase)_context.CacheImpl).Cluster.Coordinator.Equals(source))
                    requestFromCoordinator = true;

                amICoordinator = ((ClusterCacheBase)_context.CacheImpl).Cluster.IsCoordinator;
            }
#endif
            // A map from the coordinator replaces the local one outright. The received dictionary
            // becomes the live map, so the sender must not reuse it.
            if (requestFromCoordinator)
            {
                lock (_mutex)
                {
                    this._tagDistMap = freshMap;
                }
                if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled) _ncacheLogger.Debug("OutprocStartupLoader.UpdateMyLocalDistributionMap", "Map receive from corrdinator node Accepts as it is. Source : " + source);
            }
            else
            {
                lock (_mutex)
                {
                    if (this._tagDistMap != null && this._tagDistMap.Count > 0)
                    {
                        IList<string> tags = this._tagDistMap.Keys.ToList<string>();
                        foreach (string tag in tags)
                        {
                            // From any other node, only the first entry owned by that sender is
                            // taken from its map. freshMap[tag] throws if the sender's map lacks
                            // that dataset.
                            if (this._tagDistMap[tag].AssignedNode != null && this._tagDistMap[tag].AssignedNode.Equals(source))
                            {
                                lock (_mutex)
                                {
                                    this._tagDistMap[tag] = freshMap[tag];
                                    break;
                                }
                            }
                        }
                        if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled) _ncacheLogger.Debug("OutprocStartupLoader.UpdateMyLocalDistributionMap", "Map Recieved from Non-Corrdinator Node. Source : " + source);
                    }
                }
            }

            // The coordinator re-plans after every incoming map, so a node's report straight away
            // leads to the next assignment.
            if (amICoordinator)
            {
                GenerateDistributionMaps(true, null);
                if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled) _ncacheLogger.Debug("OutprocStartupLoader.UpdateMyLocalDistributionMap", "I am Corrdinator so GenerateDistributionMaps(). Source : " + source);
            }
            return true;
        }

        /// <summary>
        /// Starts the auto load thread.
        /// </summary>
        private void StartLoaderManagement()
        {
            lock (_onMgmtThread)
            {
                if (_managementThread == null)
                {
                    _managementThread = new Thread(new ThreadStart(this.Run));
                }

                if (!_managementThread.IsAlive)
                {
                    // A thread that has finished cannot be restarted, so a new one is created. A
                    // thread that is still alive is left running.
                    if (_managementThread.ThreadState == ThreadState.Stopped || _managementThread.ThreadState == ThreadState.Aborted)
                    {
                        _managementThread = new Thread(new ThreadStart(this.Run));
                    }

                    // A background thread, so a loader still waiting for events doesn't keep the
                    // process alive.
                    _managementThread.IsBackground = true;
                    _managementThread.Name = "LoaderMgmt";
                    _managementThread.Start();
                }
            }
        }

        /// <summary>
        /// Interrupts the auto load thread.
        /// </summary>
        private void StopLoaderManagement()
        {
            this._cacheStartupLoaderStatus = false;
            lock (_onMgmtThread)
            {
                if (_managementThread != null && _managementThread.IsAlive)
                {
                    // Interrupt wakes the thread from Sleep or Monitor.Wait, and Run exits on the
                    // ThreadInterruptedException.
                    _managementThread.Interrupt();
                }
            }
        }

        /// <summary>
        /// Body of the loader management thread.
        /// Waits for the startup delay, builds the first distribution map and
        /// then handles the queued loader events until the loader has finished.
        /// </summary>
        private void Run()
        {
            bool AmICoordinator()
            {
#if CLUSTER_LAYER
                return _context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null && ((ClusterCacheBase)_context.CacheImpl).Cluster.IsCoordinator;
#else
                return false;
#endif
            }

            try
            {
                if (_inLoaderContext)
                {
                    // Defaults to 20 s. A configured value is in seconds and has a floor of 10 s;
                    // for example, 5 gives 10 000 ms and 30 gives 30 000 ms.
                    startupDelay = 20000;
                    if (ServiceConfiguration.CacheLoaderStartupDelay != 0)
                        startupDelay = ServiceConfiguration.CacheLoaderStartupDelay * 1000;

                    if (startupDelay < 10000)
                        startupDelay = 10000;

                    // While this flag is set, membership callbacks are dropped. The first map
                    // generation after the sleep uses whatever membership exists by then.
                    _startupDelayActive = true;
                    Thread.Sleep(startupDelay);
                }

                _startupDelayActive = false;
                _cacheStartupLoaderStatus = true;

                if (_context != null)
                {
                    GenerateDistributionMaps(AmICoordinator(), null);
                }

                while (true)
                {
                    try
                    {
                        LoaderEvent loaderEvent = null;
                        lock (_events)
                        {
                            // An if rather than a while, so the thread relies on every Pulse
                            // following an Enqueue. That holds for every enqueue in this class.
                            if (_events.Count == 0)
                                Monitor.Wait(_events);

                            loaderEvent = _events.Dequeue();
                        }

                        if (loaderEvent == null) continue;

                        if (_ncacheLogger != null && _ncacheLogger.IsDebugEnabled) _ncacheLogger.Debug("OutprocStartupLoader.Run", loaderEvent.ToString());

                        switch (loaderEvent.Event)
                        {
                            case LoaderEvent.EventType.NodeJoined:
                                // The short pause presumably gives the joining node time to finish
                                // joining before the coordinator sends it a map.
                                Thread.Sleep(600);
                                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Debug("OutprocStartupLoader.Run", "Node joined event recieved");

                                if (_context != null && _context.CacheImpl != null && AmICoordinator())
                                    GenerateDistributionMaps(true, loaderEvent.Argument as Address);
                                break;

                            case LoaderEvent.EventType.NodeLeft:
                                Address leavingNode = loaderEvent.Argument as Address;
                                if (AmICoordinator())
                                {
                                    // The departed node's Assigned, InProgress and Interrupted
                                    // datasets are matched by IP address and reset to Interrupted
                                    // with no owner, so the next pass can reassign them.
                                    IList<string> leftTags = GettagAssignedToLeavingNode(leavingNode);
                                    if (leftTags != null)
                                    {
                                        foreach (string tag in leftTags)
                                            UpdateDistributionMap(tag, new LoaderDistInfo(LoaderStatus.Interrupted, null, null));
                                    }
                                    GenerateDistributionMaps(true, null);
                                }
                                break;

                            case LoaderEvent.EventType.OnAfterMembershipChange:
                                if (AmICoordinator())
                                {
                                    // Only one orphaned dataset is recovered per event. Any others
                                    // stay as they are until another pass or event marks them.
                                    string orphanTag = GetTagAssignedToLeftCoardinator();
                                    if (orphanTag != null)
                                        UpdateDistributionMap(orphanTag, new LoaderDistInfo(LoaderStatus.Interrupted, null, null));

                                    GenerateDistributionMaps(true, null);
                                }
                                break;

                            case LoaderEvent.EventType.TagCompleted:
                                if (AmICoordinator())
                                    GenerateDistributionMaps(true, null);
                                break;

                            case LoaderEvent.EventType.TagInterrupted:
                            case LoaderEvent.EventType.TagsAdded:
                                // On a server installation only the coordinator distributes.
                                // Otherwise this node plans for itself as a non-coordinator.
                                if (InstallationTypeProvider.Provider.IsServerInstallation)
                                {
                                    if (AmICoordinator())
                                        GenerateDistributionMaps(true, null);
                                }
                                else
                                {
                                    GenerateDistributionMaps(false, null);
                                }
                                break;

                            case LoaderEvent.EventType.LoaderFinished:
                                OnLoaderTaskCompleted?.Invoke(this, null);
                                if (_ncacheLogger != null)
                                {
                                    if (_inLoaderContext)
                                        _ncacheLogger.CriticalInfo("OutprocStartupLoader.Run", "loader has finished it's job");
                                    else
                                        _ncacheLogger.CriticalInfo("OutprocStartupLoader.Run", "refresher has finished it's job");
                                }
                                // Returning ends the management thread. StartLoaderManagement
                                // creates a new thread next time, because this one is then
                                // Stopped.
                                return;
                        }
                    }
                    catch (ThreadAbortException) { break; }
                    catch (ThreadInterruptedException) { break; }
                    catch (Exception ex)
                    {
                        if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.Run()", ex.ToString());
                    }
                }
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
            catch (Exception e)
            {
                if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Error("OutprocStartupLoader.Run()", e.ToString());
            }
        }

        /// <summary>
        /// Logs all the distribution information.
        /// </summary>
        /// <param name="freshMap"></param>
        private void PrintMap(Dictionary<string, LoaderDistInfo> freshMap)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("=========================   PrintMap Begin ===========================");
            foreach (KeyValuePair<string, LoaderDistInfo> datasetDistMap in freshMap)
            {
                builder.Append("[ ").Append("Dataset: ").Append(datasetDistMap.Key).Append(" ]");
                builder.Append("###");
                builder.Append("[ ").Append("LoaderInfo: ").Append(datasetDistMap.Value).Append(" ]");
                builder.AppendLine();
            }
            builder.AppendLine("=========================   PrintMap END   ===========================");
            if (_ncacheLogger != null)
            {
                _ncacheLogger.CriticalInfo("OutprocStartupLoader.PrintMAP()", builder.ToString());
                builder.Clear();
            }
        }

        /// <summary>
        /// Obtain tag assigned to a node
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private IList<string> GettagAssignedToLeavingNode(Address address)
        {
            IList<string> tags = new List<string>();
            if (address == null)
                return null;

            lock (_mutex)
            {
                if (this._tagDistMap == null || this._tagDistMap.Count <= 0)
                {
                    return null;
                }

                foreach (string tag in this._tagDistMap.Keys)
                {
                    // Nodes are matched by IP only, so every node on a machine that shares the
                    // leaving node's IP is treated as gone.
                    if (this._tagDistMap[tag].AssignedNode != null && this._tagDistMap[tag].AssignedNode.IpAddress.Equals(address.IpAddress))
                    {
                        if (this._tagDistMap[tag].TagLoaderStatus == LoaderStatus.InProgress || this._tagDistMap[tag].TagLoaderStatus == LoaderStatus.Assigned || this._tagDistMap[tag].TagLoaderStatus == LoaderStatus.Interrupted)
                            tags.Add(tag);
                    }
                }

            }
            return tags;
        }

        /// <summary>
        /// Obtain tag assigned to current node
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private TagLoaderInfo GetTagAssignedToMe(Address address)
        {
            if (address == null)
                return null;

            TagLoaderInfo taggedLoaderInfo = null;
            lock (_mutex)
            {
                if (this._tagDistMap == null || this._tagDistMap.Count <= 0)
                {
                    return null;
                }

                foreach (string tag in this._tagDistMap.Keys)
                {
                    // Returns the first Assigned entry for this IP. InProgress ones are skipped,
                    // so a running dataset is never registered twice.
                    if (this._tagDistMap[tag].AssignedNode != null && this._tagDistMap[tag].AssignedNode.IpAddress.Equals(address.IpAddress) && this._tagDistMap[tag].TagLoaderStatus == LoaderStatus.Assigned)
                    {
                        taggedLoaderInfo = new TagLoaderInfo(tag, this._tagDistMap[tag]);
                        break;
                    }
                }

            }
            return taggedLoaderInfo;
        }

        /// <summary>
        /// GetTask assigned to coordinator..
        /// </summary>
        /// <returns></returns>
        private string GetTagAssignedToLeftCoardinator()
        {
            string tag = null;
            lock (_mutex)
            {
                if (this._tagDistMap == null || this._tagDistMap.Count <= 0)
                {
                    return null;
                }

                foreach (string sTag in this._tagDistMap.Keys)
                {
                    // Any owner that is no longer a member counts, not only the old coordinator.
                    // This relies on the cache being clustered and would throw otherwise.
#if CLUSTER_LAYER
                    if (this._tagDistMap[sTag].AssignedNode != null && !((ClusterCacheBase)_context.CacheImpl).Cluster.IsMember(this._tagDistMap[sTag].AssignedNode))
                    {
                        if (this._tagDistMap[sTag].TagLoaderStatus == LoaderStatus.InProgress || this._tagDistMap[sTag].TagLoaderStatus == LoaderStatus.Assigned || this._tagDistMap[sTag].TagLoaderStatus == LoaderStatus.Interrupted)
                        {
                            tag = sTag;
                            break;
                        }
                    }
#endif
                }
            }
            return tag;
        }

        /// <summary>
        /// Gets all datasets that are not completed yet.
        /// </summary>
        private List<string> GetAllNonCompletedTag
        {
            get
            {
                List<string> tags = new List<string>();
                lock (_mutex)
                {
                    if (this._tagDistMap == null || this._tagDistMap.Count <= 0)
                    {
                        // Returns null, not an empty list, when there is no map.
                        return null;
                    }

                    foreach (string tag in this._tagDistMap.Keys)
                    {
                        if (this._tagDistMap[tag].TagLoaderStatus != LoaderStatus.Completed)
                            tags.Add(tag);
                    }
                }
                return tags;
            }
        }

        /// <summary>
        /// Updates the local loader config.
        /// </summary>
        private void UpdateLoaderConfig()
        {

            //System task may can not hav userld and password. get the provision from security manager and trigger cache udpatae if security enabled...
            if (_context != null && _context.CacheSecurityProvider != null && _context.CacheSecurityProvider.SecurityEnable)
            {
                // System loading runs without a client identity, so when security is enabled the
                // default credentials are installed and copied into the config sent with
                // registration.
                string userID = EncryptionUtil.DefaultUserName;
                string password = EncryptionUtil.DefaultPassword;
                _context.CacheSecurityProvider.SetDefaultUser(userID, password);

                this._localLoaderConfig.UserName = userID;
                this._localLoaderConfig.Password = password;
            }
        }

        #region IServiceEventListener Members
        /// <summary>
        /// Callback for when the service is connected.
        /// </summary>
        void IServiceEventListener.OnServiceConnected()
        {
            if (_ncacheLogger != null && _ncacheLogger.IsErrorEnabled) _ncacheLogger.Debug("OutprocStartupLoader.OnServiceConnected() event recieved.");
            if (_context != null)
            {
                // On a (re)connect to the loader service, everything not yet completed is marked
                // Interrupted. Work the previous service instance held would otherwise look in
                // progress forever.
                List<string> datasets = this.GetAllNonCompletedTag;
                if (datasets != null)
                {
                    foreach (string tag in datasets)
                    {
                        UpdateDistributionMap(tag, new LoaderDistInfo(LoaderStatus.Interrupted, null, null));
                    }
                }

#if CLUSTER_LAYER
                if (_context.CacheImpl is ClusterCacheBase && ((ClusterCacheBase)_context.CacheImpl).Cluster != null && ((ClusterCacheBase)_context.CacheImpl).Cluster.IsCoordinator)
                {
                    GenerateDistributionMaps(true, null);
                }
                else
#endif
                {
                    GenerateDistributionMaps(false, null);
                }
            }
        }
        #endregion


        public bool HasAnyPendingLoaderJob()
        {
            lock (_mutex)
            {
                if (_tagDistMap != null && _tagDistMap.Count > 0)
                {
                    foreach(string tag in _tagDistMap.Keys)
                    {
                        LoaderDistInfo info = _tagDistMap[tag];
                        if(info.TagLoaderStatus != LoaderStatus.Completed)
                        {
                            // Only datasets still meant to load at startup count as pending.
                            // Refresh-only datasets that are not complete are ignored.
                            if (info.ToLoad) return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
