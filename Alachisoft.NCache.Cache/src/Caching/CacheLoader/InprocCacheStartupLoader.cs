/*
 * Runs a user-supplied ICacheLoader inside the cache process to load datasets at startup or
 * refresh them later, one dataset at a time on a background thread. LoadNewDatasets registers
 * datasets in a shared, case-insensitive status map. Start spawns a thread whose Run waits out a
 * startup delay (loader context only) and then repeatedly claims an unassigned dataset, builds a
 * fresh loader instance through Initialize, and runs LoadCache on it. A claimed dataset moves from
 * NotStarted or Stopped to Assigned, then InProgress, then Completed. The loader instance and the
 * current dataset are thread-static, so Initialize, LoadCache and Dispose act only on the calling
 * thread's copies; when no dataset is left the thread disposes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Caching.Topologies;
using Alachisoft.NCache.Caching.Topologies.Local;
using Alachisoft.NCache.JNIBridge.JavaWrappers.Serialization;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.FeatureUsageData;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Stats;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Runtime.Serialization;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Serialization.Formatters;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Util;
using ProtoBuf.Extended;
using Alachisoft.NCache.JNIBridge;
using Alachisoft.NCache.Runtime;
namespace Alachisoft.NCache.Caching.CacheLoader
{
    public class InprocCacheStartupLoader : IDisposable, ICacheStartupLoader
    {
        // Each loader thread runs its own dataset with its own instance of the user's loader: the
        // refresher may start a thread for each dataset falling due at once.
        [ThreadStatic]
        private static ICacheLoader _cacheLoader;
        private const string DefaultDistributionHint = "default dataset";

        /// <summary>
        /// Dataset name that GetRefreshedDatasets sets as the current hint, letting Initialize tell
        /// that call apart from a normal dataset run when Init keeps failing.
        /// </summary>
        private const string EventBasedDistributionHint = "EventBasedDistributionDataset";


        /// <summary>
        /// Dataset the current thread is working on. StartCacheStartupLoader and
        /// GetRefreshedDatasets set it; Initialize, LoadCache and the completion call read it on
        /// the same thread.
        /// </summary>
        [ThreadStatic]
        private static TagLoaderInfo _distributionHint;

        private LoaderConfig _config;
        private ILogger NCacheLog;
        private string _cacheId;
        /// <summary>
        /// Dataset name to loading state, shared by every loader thread; adding, claiming and the
        /// pending check lock _mutex around it.
        /// </summary>
        private Dictionary<string, LoaderDistInfo> _tagDistMap;

        private bool _loadCache = false;

        /// <summary>
        /// Becomes true when Run starts working through datasets and false when Stop is called.
        /// </summary>
        private bool _cacheStartupLoaderStatus = false;
        private LanguageContext _languageContext;

        private bool _isTaskCompleted = false;

        private bool _isloaderTaskIntruppted = false;

        /// <summary>
        /// True for the startup loader, false for the refresher; it picks the startup delay in Run
        /// and the wording of log messages.
        /// </summary>
        private bool _inLoaderContext;

        public event EventHandler OnLoaderTaskCompleted;
        public bool IsCacheLoaderRunning
        {
            get { return _cacheStartupLoaderStatus; }
            set { _cacheStartupLoaderStatus = value; }
        }
        public bool IsCacheLoaderTaskCompleted
        {
            get { return _isTaskCompleted; }
            private set { _isTaskCompleted = value; }
        }

        public bool IsCacheLoaderTaskIntruppted
        {
            get { return _isloaderTaskIntruppted; }
            set { _isloaderTaskIntruppted = value; }
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="properities"> Properties obtained from cache.config</param>
        /// <param name="cacheId">Name of the cache</param>
        /// <param name="NCacheLog">Logger</param>

        public InprocCacheStartupLoader(LoaderConfig properities, string cacheId, ILogger NCacheLog)
        {
            _mutex = new object();

            _config = properities;

            _cacheId = cacheId;

            this.NCacheLog = NCacheLog;

            // Names are matched without regard to case, so "Orders" and "orders" share one entry.
            _tagDistMap = new Dictionary<string, LoaderDistInfo>(StringComparer.InvariantCultureIgnoreCase);

            // Feature usage is recorded only when the loader is switched on in configuration.
            if (_config.Enabled)
            {
                FeatureUsageCollector.Instance.GetFeature(FeatureEnum.CACHE_LOADER).UpdateUsageTime();
            }
        }
        readonly object _mutex;

        public bool IsCacheloaderEnabled
        {
            get { return _config.Enabled; }
        }

        public bool ExecuteCacheLoader
        {
            get { return _loadCache; }
            set { _loadCache = value; }
        }

        /// <summary>
        /// Loads and Initializes the connector (cache loader)
        /// </summary>
        private void Initialize()
        {

            if (_config == null)
            {
                throw new ArgumentNullException("properties");
            }
            try
            {
                if (String.IsNullOrEmpty(_config.Assembly))
                {
                    throw new ConfigurationException("Missing assembly name");
                }
                if (string.IsNullOrEmpty(_config.ClassName))
                {
                    throw new ConfigurationException("Missing class name");
                }

                // fullName is the type created from the assembly; dllPath is the assembly file,
                // relative to the cache's own deployment folder.
                string fullName = _config.ClassName;
                string dllPath = Convert.ToString(_config.FullName);
                string extension = ".dll";

                // With no file configured the extension defaults to .dll and loading is still
                // tried; any extension other than .dll or .exe skips loading, so no loader is
                // created.
                if (!String.IsNullOrEmpty(dllPath))
                    extension = Path.GetExtension(dllPath);

                // Init always receives a map, empty when no startup parameters are configured.
                IDictionary<string, string> paramsMap = _config.StartupParams ?? new Dictionary<string, string>();

                try
                {
                    if (extension.EndsWith(".dll") || extension.EndsWith(".exe"))
                    {
                        Assembly connectorAssembly = null;
                        // Path is the deployed-assembly root, then the cache name as a folder,
                        // then the configured file.
                        string currentCacheFolder = Common.AppUtil.DeployedAssemblyDir + _cacheId + Path.DirectorySeparatorChar + dllPath;

                        try
                        {
                            connectorAssembly = Assembly.LoadFrom(currentCacheFolder);
                        }
                        catch (Exception exc)
                        {
                            string msg = string.Format("Could not load assembly \"" + currentCacheFolder + "\". {0}", exc.Message);
                            // When an assembly of the same name is already loaded, it is loaded
                            // again by name instead of by path; any other load failure keeps only
                            // its message and is wrapped in a ConfigurationException further down.
                            if (exc.Message.Equals("Assembly with same name is already loaded"))
                            {
                                connectorAssembly = Assembly.Load(dllPath);
                            }
                            else
                            {
                                throw new Exception(exc.Message);
                            }
                        }

                        // A loader made by an earlier run is disposed before the new one is made.
                        ((IDisposable)this).Dispose();
                        if (connectorAssembly != null)
                            _cacheLoader = (ICacheLoader)connectorAssembly.CreateInstance(fullName);
                        if (_cacheLoader == null)
                            throw new Exception("Unable to instantiate " + fullName);


                        // Retries + 1 attempts in all: with Retries = 2, Init is called up to 3
                        // times, sleeping RetryInterval after each failure, including the last
                        // one.
                        for (int i = 0; i <= _config.Retries; i++)
                        {
                            try
                            {
                                _cacheLoader.Init(paramsMap, _cacheId);
                                break;
                            }
                            catch (Exception e)
                            {
                                Thread.Sleep(_config.RetryInterval);
                                if (i == _config.Retries)
                                {
                                    // After the last failed attempt the error is only logged and
                                    // Initialize returns without throwing.
                                    if (_distributionHint.Tag.Equals(EventBasedDistributionHint))
                                    {
                                        if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                                        {
                                            NCacheLog.Error($"GetRefreshedDatasets: {_distributionHint} for cache name [{_cacheId}]      CacheStartupLoader.Initialize() ", e.ToString());
                                        }
                                    }
                                    else
                                    {
                                        if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                                        {
                                            NCacheLog.Error("CacheStartupLoader.Initialize()", " dataset:  " + _distributionHint.Tag + " " + e.ToString());
                                        }

                                        break;
                                    }

                                }
                            }
                        }
                    }
                }
                catch (InvalidCastException)
                {
                    // Reached when the created object does not implement ICacheLoader.
                    throw new ConfigurationException("The class specified does not implement ICacheLoader");
                }
                catch (System.Exception e)
                {
                    throw new ConfigurationException("Configuration Error: " + e);
                }
            }
            catch (ConfigurationException)
            {
                // ConfigurationExceptions from the checks above pass through unchanged instead of
                // being wrapped a second time.
                throw;
            }
            catch (System.Exception e)
            {
                throw new ConfigurationException("Configuration Error: " + e);
            }
        }

        public IList<string> LoadNewDatasets(IDictionary<string, LoaderRefresherDatasetJob> newJobs, bool inLoaderContext)
        {
            // Read later by Start, Run and Stop, so this must be called before Start for the delay
            // and log wording to match.
            _inLoaderContext = inLoaderContext;
            IList<string> loadedNewJobsNames = new List<string>();
            // Returns the names it accepted. Unknown names are added as NotStarted; known names
            // are reset only if their last run has Completed. Example: with A new, B Completed and
            // C InProgress, the result is [A, B] and C is logged and left alone.
            lock (_mutex)
            {
                if (_tagDistMap == null)
                {
                    _tagDistMap = new Dictionary<string, LoaderDistInfo>(StringComparer.InvariantCultureIgnoreCase);
                }

                foreach (KeyValuePair<string, LoaderRefresherDatasetJob> kv in newJobs)
                {
                    if (!_tagDistMap.ContainsKey(kv.Key))
                    {
                        LoaderDistInfo jobinfo = new LoaderDistInfo(Common.Enum.LoaderStatus.NotStarted, null, null);
                        // LoadAtStartUp decides whether LoadCache calls LoadDatasetOnStartup
                        // (true) or RefreshDataset (false).
                        jobinfo.ToLoad = kv.Value.LoadAtStartUp;
                        jobinfo.Preference = kv.Value.Preference;
                        _tagDistMap.Add(kv.Key, jobinfo);
                        loadedNewJobsNames.Add(kv.Key);
                    }
                    else
                    {
                        if (IsTagLoaded(kv.Key))
                        {
                            LoaderDistInfo jobinfo = _tagDistMap[kv.Key];
                            jobinfo.TagLoaderStatus = Common.Enum.LoaderStatus.NotStarted;
                            jobinfo.Preference = kv.Value.Preference;
                            // Clearing the node and status makes the dataset claimable again by
                            // GetUnassignedTag.
                            jobinfo.AssignedNode = null;
                            jobinfo.ToLoad = kv.Value.LoadAtStartUp;
                            loadedNewJobsNames.Add(kv.Key);
                        }
                        else
                        {
                            string statusMessage = " Dataset: " + kv.Key + " cannot be refreshed now as the previous job for this dataset has not been completed yet.";

                            if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                            {
                                NCacheLog.CriticalInfo("CacheRefresherManager.LoadNewDatasets()", statusMessage);
                            }
                        }
                    }
                }
            }
            return loadedNewJobsNames;
        }

        /// <summary>
        /// True for a name that is not in the map or whose status is Completed; false only for a
        /// known dataset still in another state.
        /// </summary>
        private bool IsTagLoaded(String name)
        {
            bool ok = true;
            if (_tagDistMap.ContainsKey(name))
            {
                if (_tagDistMap[name].TagLoaderStatus != Common.Enum.LoaderStatus.Completed)
                {
                    ok = false;
                }
            }
            return ok;
        }


        /// <summary>
        /// Loads the Cache
        /// </summary>
        public void LoadCache()
        {
            // Works on this thread's dataset and loader, as set by StartCacheStartupLoader and
            // Initialize. The dataset is marked InProgress, then either loaded for the first time
            // or refreshed with the context saved from its previous run, and the context the
            // loader returns is stored with the Completed status.
            object userContext = null;

            // Up to Retries + 1 attempts; a normal return or an abort or interrupt ends the loop
            // at the break below, and only other exceptions go round again.
            for (int i = 0; i <= _config.Retries; i++)
            {
                // Without a loader or a current dataset on this thread, every pass skips the body.
                if (_cacheLoader != null && _distributionHint != null && _distributionHint.LoaderDistInfo != null)
                {
                    OnTagLoadingTaskCompleted(Common.Enum.LoaderStatus.InProgress, _distributionHint.Tag, userContext);

                    if (_distributionHint.LoaderDistInfo.ToLoad)
                    {
                        try
                        {
                            userContext = _cacheLoader.LoadDatasetOnStartup(_distributionHint.Tag);
                        }
                        catch (ThreadAbortException)
                        {
                            // An abort or interrupt is logged and not retried: control falls
                            // through to the break after the branch.
                            string loaderInterruptedMessage = "Cache startup loader forcefully stopped for cache name [" + _cacheId + "] with dataset " + _distributionHint.Tag;
                            if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                            {
                                NCacheLog.Error("CacheStartupLoader.Load()", loaderInterruptedMessage);
                            }
                            _isTaskCompleted = false;
                        }
                        catch (ThreadInterruptedException)
                        {
                            string loaderInterruptedMessage = "Cache startup loader forcefully stopped for cache name [" + _cacheId + "] with dataset " + _distributionHint.Tag;
                            if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                            {
                                NCacheLog.Error("CacheStartupLoader.Load()", loaderInterruptedMessage);
                            }
                            _isTaskCompleted = false;
                        }
                        catch (Exception e)
                        {

                            // Waits RetryInterval and tries again. With Retries = 1, a second
                            // failure is logged and the loop ends after two calls.
                            Thread.Sleep(_config.RetryInterval);
                            if (i == _config.Retries)
                            {
                                if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                                {
                                    NCacheLog.Error("CacheStartupLoader.Load()", "dataset: " + _distributionHint.Tag + "  " + e.ToString());
                                }

                                _isTaskCompleted = false;

                                break;
                            }
                            continue;
                        }
                    }
                    else
                    {
                        try
                        {
                            // The context the loader returned on the previous run of this dataset
                            // is handed back to RefreshDataset; unknown names pass null.
                            if (_tagDistMap.ContainsKey(_distributionHint.Tag))
                                userContext = _tagDistMap[_distributionHint.Tag].UserContext;
                            userContext = _cacheLoader.RefreshDataset(_distributionHint.Tag, userContext);
                        }
                        catch (ThreadAbortException)
                        {
                            string loaderInterruptedMessage = "Cache Refresher forcefully stopped for cache name [" + _cacheId + "] with dataset " + _distributionHint.Tag;
                            if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                            {
                                NCacheLog.Error("CacheStartupLoader.Load()", loaderInterruptedMessage);
                            }
                            _isTaskCompleted = false;
                        }
                        catch (ThreadInterruptedException)
                        {
                            string loaderInterruptedMessage = "Cache Refresher forcefully stopped for cache name [" + _cacheId + "] with dataset " + _distributionHint.Tag;
                            if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                            {
                                NCacheLog.Error("CacheStartupLoader.Load()", loaderInterruptedMessage);
                            }
                            _isTaskCompleted = false;
                        }
                        catch (Exception e)
                        {
                            Thread.Sleep(_config.RetryInterval);
                            if (i == _config.Retries)
                            {
                                if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                                {
                                    NCacheLog.Error("InprocCacheStartupLoader.Load()", "dataset: " + _distributionHint.Tag + " ICacheLoader.RefreshDataset() Error: " + e.ToString());
                                }

                                _isTaskCompleted = false;
                                break;

                            }
                            continue;
                        }
                    }
                    break;
                }
            }
            _isTaskCompleted = true;
            if (_isTaskCompleted)//completed successfully
                OnTagLoadingTaskCompleted(Common.Enum.LoaderStatus.Completed, _distributionHint.Tag, userContext);
        }

        /// <summary>
        /// Explicit implementation of IDisposable.Dispose()
        /// </summary>
        void IDisposable.Dispose()
        {
            // Releases only the calling thread's loader and leaves the thread running; Initialize
            // calls this before creating a new instance.
            if (_cacheLoader != null)
            {
                try
                {
                    _cacheLoader.Dispose();
                }
                catch (Exception ex)
                {
                    if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                    {
                        NCacheLog.Error("CacheStartupLoader.Dispose()", ex.ToString());
                    }
                }
                // Cleared so a later Dispose or Initialize does not dispose the same instance
                // again.
                _cacheLoader = null;
            }
        }

        /// <summary>
        /// Provides a Dispose method for cleanup tasks
        /// </summary>
        public void Dispose()
        {
            // Disposes the calling thread's loader, then stops the loader thread and, for a Java
            // cache, removes the cache's context from the JVM.
            if (_cacheLoader != null)
            {
                try
                {
                    _cacheLoader.Dispose();
                }
                catch (Exception ex)
                {
                    NCacheLog.Error("CacheStartupLoader.Dispose(): ", ex.ToString());
                }
                _cacheLoader = null;
            }

            Stop();

            if (_languageContext == LanguageContext.JAVA)
            {
                // Unregister the current cache context from JVM
                JSerializationUtil.UnregisterCacheContext(_cacheId);
            }
        }

        /// <summary>
        /// Starts the loader thread
        /// </summary>
        public void Start()
        {
            // Background thread, so it does not keep the process alive. Each call replaces
            // _thread, and Stop only interrupts the most recently started thread.
            Thread thread = new Thread(new ThreadStart(Run));
            thread.Name = "CacheStartupLoader";
            thread.IsBackground = true;
            _thread = thread;
            thread.Start();
            if (_inLoaderContext) NCacheLog.CriticalInfo("InprocStartupLoader.Start()", "Cache Startup Loader started.");
            else NCacheLog.CriticalInfo("InprocStartupLoader.Start()", "Cache Refresher started.");
        }

        /// <summary>
        /// Stops the loader thread
        /// </summary>
        public void Stop()
        {
            if (_inLoaderContext) NCacheLog.CriticalInfo("InprocStartupLoader.Start()", "loader has finished it's job");

            else NCacheLog.CriticalInfo("InprocStartupLoader.Start()", "refresher has finished it's job");

            // Cleared before the interrupt, so IsCacheLoaderRunning reads false as soon as Stop is
            // called.
            _cacheStartupLoaderStatus = false;

            // Interrupt wakes the thread from its startup sleep or a blocking call; Run swallows
            // the resulting exception.
            // A loader thread that has run out of datasets leaves another one at its dataset.
            if (_thread != null && _thread.IsAlive && Thread.CurrentThread.Name != _thread.Name)
            {
                _thread.Interrupt();
            }
        }


        /// <summary>
        /// The main loader thread
        /// </summary>
        private Thread _thread;

        private void Run()
        {
            try
            {
                // Only the startup loader waits; the refresher begins at once.
                if (_inLoaderContext)
                {
                    // 20 s by default; a configured delay in seconds replaces it, with a 10 s
                    // floor. Example: 5 gives 5000 ms, raised to 10000; 30 gives 30000.
                    int sleepInterval = 20000;

                    if (Common.Util.ServiceConfiguration.CacheLoaderStartupDelay != 0)
                        sleepInterval = Common.Util.ServiceConfiguration.CacheLoaderStartupDelay * 1000;

                    if (sleepInterval < 10000) sleepInterval = 10000;

                    System.Threading.Thread.Sleep(sleepInterval);
                }

                _cacheStartupLoaderStatus = true;
                StartCacheStartupLoader();
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
            // A loader that can't be set up is logged by StartCacheStartupLoader; the process hosting the cache goes on.
            catch (ConfigurationException) { }
        }

        /// <summary>
        /// Get distribution hint
        /// </summary>
        /// <returns></returns>
        private TagLoaderInfo GetUnassignedTag()
        {
            // Claims one dataset whose status is NotStarted or Stopped. Among several, the scan
            // stops at the first with RefreshNow; otherwise the last match in map order wins.
            // Example: A and C NotStarted with another preference, B NotStarted with RefreshNow
            // gives B; with only A and C it gives C. The claim is marked Assigned inside the lock
            // so no other thread takes it, and null means nothing is left.
            TagLoaderInfo taginfo = null;

            lock (_mutex)
            {
                foreach (KeyValuePair<string, LoaderDistInfo> kv in _tagDistMap)
                {
                    if (kv.Value.TagLoaderStatus == LoaderStatus.NotStarted || kv.Value.TagLoaderStatus == Common.Enum.LoaderStatus.Stopped)
                    {
                        taginfo = new TagLoaderInfo(kv.Key, kv.Value);
                        if (taginfo.LoaderDistInfo.Preference == RefreshPreference.RefreshNow)
                        {
                            break;
                        }
                    }
                }
                if (taginfo != null)
                    _tagDistMap[taginfo.Tag].TagLoaderStatus = LoaderStatus.Assigned;
                return taginfo;
            }
        }


        /// <summary>
        /// Startup loader and refresher task
        /// </summary>
        private void StartCacheStartupLoader()
        {
            // One dataset per pass: claim it, create a fresh loader for it, then load or refresh
            // it. The loop ends when GetUnassignedTag returns null.
            do
            {
                _distributionHint = GetUnassignedTag();
                // A claimed dataset with an empty name is skipped and stays Assigned.
                if (_distributionHint != null && !string.IsNullOrEmpty(_distributionHint.Tag))
                {
                    try
                    {
                        if (_inLoaderContext)
                        {
                            NCacheLog.CriticalInfo("CacheStartupLoader.StartLoader()", "Cache startup loader is started for cache name [" + _cacheId + "] with dataset: " + _distributionHint.Tag);
                        }
                        else
                        {
                            NCacheLog.CriticalInfo("CacheStartupLoader.StartRefrehser()", "Cache refresher is started for cache name [" + _cacheId + "] with dataset: " + _distributionHint.Tag);
                        }

                        Initialize();
                    }
                    catch (Exception e)
                    {
                        NCacheLog.Error("CacheStartupLoader.Initialize", "ICacheLoader.Init() Error: " + e.ToString());
                        // A dataset whose loader can't be set up is marked Completed with its
                        // earlier context, so it is not claimed again and does not count as
                        // pending in HasAnyPendingLoaderJob.
                        OnTagLoadingTaskCompleted(Common.Enum.LoaderStatus.Completed, _distributionHint.Tag, _distributionHint.LoaderDistInfo.UserContext);
                        // In a do-while this jumps to the condition, which is still true, so the
                        // next dataset is claimed.
                        continue;
                    }


                    try
                    {
                        LoadCache();
                        if (_inLoaderContext)
                        {
                            NCacheLog.CriticalInfo("CacheStartupLoader.StopLoader()", "Cache startup loader is stopped for cache name [" + _cacheId + "] with dataset: " + _distributionHint.Tag);
                        }
                        else
                        {
                            NCacheLog.CriticalInfo("CacheStartupLoader.StopRefrehser()", "Cache refresher is stopped for cache name [" + _cacheId + "] with dataset: " + _distributionHint.Tag);
                        }
                    }
                    catch (Exception e)
                    {
                        NCacheLog.Error("CacheStartupLoader.LoadCache", e.ToString());
                    }
                }
            } while (_distributionHint != null);

            // Runs once no dataset is left: disposes this thread's loader and calls Stop.
            Dispose();
        }

        #region ICacheStartupLoader Implementation

        /// <summary>
        /// This in-process loader takes part in no cluster messaging or membership handling; these
        /// members throw if called.
        /// </summary>
        public bool HandleCacheLoaderMessage(MessageType type, object message)
        {
            throw new NotSupportedException();
        }
        public object HandleCacheLoaderMessage(MessageType type, object message, Common.Net.Address source)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Despite the name, this also records InProgress from LoadCache. Unknown tags and an empty
        /// map are ignored; the user context is overwritten along with the status.
        /// </summary>
        public void OnTagLoadingTaskCompleted(LoaderStatus loadingLoaderStatus, String tag, object userContext)
        {
            if (_tagDistMap == null || _tagDistMap.Count < 1)
            {
                return;
            }
            if (_tagDistMap.ContainsKey(tag))
            {
                _tagDistMap[tag].TagLoaderStatus = loadingLoaderStatus;
                _tagDistMap[tag].UserContext = userContext;
            }
        }

        public void OnMemberJoined(Common.Net.Address address)
        {
            throw new NotSupportedException();
        }

        public void OnMemberLeft(Common.Net.Address address)
        {
            throw new NotSupportedException();
        }

        public void OnAfterMembershipChange()
        {
        }

        public IDictionary<string, RefreshPreference> GetRefreshedDatasets()
        {
            // Returns the datasets the user's loader reports for refresh, or null when no loader
            // could be created. Every dataset's last context is passed to the loader, keyed by
            // name, and errors are logged and rethrown.
            IDictionary<string, RefreshPreference> refreshedDatasets = null;

            IDictionary<string, object> providerContext = new Dictionary<string, object>();
            // Sets the event-based hint with no state, so Initialize logs a final Init failure
            // with that wording; it also replaces this thread's current dataset.
            _distributionHint = new TagLoaderInfo(EventBasedDistributionHint, null);
            try
            {
                // Creates a new loader on this thread, disposing any earlier one first.
                Initialize();
                if (_cacheLoader != null)
                {
                    foreach (KeyValuePair<string, LoaderDistInfo> kv in _tagDistMap)
                    {
                        providerContext.Add(kv.Key.ToString(), kv.Value.UserContext);
                    }
                    refreshedDatasets = _cacheLoader.GetDatasetsToRefresh(providerContext);
                }
            }
            catch (Exception e)
            {
                if (NCacheLog != null && NCacheLog.IsErrorEnabled)
                {
                    NCacheLog.Error("InprocCacheStartupLoader.GetRefreshedDatasets()", "ICacheLoader.GetRefreshedDatasets() Error: " + e.ToString());
                }
                throw;
            }

            return refreshedDatasets;
        }

        public void UpdateReadyJobsMapClusterWide(IDictionary<string, LoaderRefresherDatasetJob> refresherJobs)
        {
            throw new NotSupportedException();
        }

        public LoaderStatusInfo TaskCompletedStatus { get { throw new NotSupportedException(); } }

        /// <summary>
        /// True when any dataset marked for startup loading has not Completed. Datasets marked only
        /// for refresh (ToLoad false) never count. Example: A ToLoad and InProgress gives true; A
        /// ToLoad and Completed with B not ToLoad and NotStarted gives false.
        /// </summary>
        public bool HasAnyPendingLoaderJob()
        {
            lock (_mutex)
            {
                if (_tagDistMap != null && _tagDistMap.Count > 0)
                {
                    foreach (string tag in _tagDistMap.Keys)
                    {
                        LoaderDistInfo distInfo = _tagDistMap[tag];
                        if (distInfo.TagLoaderStatus != LoaderStatus.Completed && distInfo.ToLoad)
                            return true;
                    }
                }
            }
            return false;
        }

        #endregion ICacheStartupLoader Implementation
    }
}
