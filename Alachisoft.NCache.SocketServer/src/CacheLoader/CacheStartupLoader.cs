/*
 * Runs a user-supplied cache loader for one cache, either in-process through a .NET assembly or by
 * forwarding to a Java object through the JNI bridge. Both paths implement ICacheStartupLoader.
 * CacheStartupLoader loads the assembly named in LoaderConfig from the cache's deployed-assembly
 * folder and creates the ICacheLoader when it is constructed, then calls Init with retries. Start
 * then runs LoadCache on a background thread, which either loads the dataset at startup or
 * refreshes it, retries on failure and finally disposes itself. JavaCacheStartupLoader gives the
 * same contract by calling Java methods whose handles are resolved once per type, and
 * CacheStartupLoaderInfo pairs a loader with a timestamp and a retry counter.
 */
using System;
using System.Collections.Generic;

using System.Threading;

using Alachisoft.NCache.Runtime.CacheLoader;
using System.Reflection;
using System.IO;

using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.JNIBridge.Util;
using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.NetJNIBridge.JavaWrappers;
using Alachisoft.NCache.NetJNIBridge.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Common.CacheLoader;
using Alachisoft.NCache.Common.Logger;

namespace Alachisoft.NCache.SocketServer.CacheLoader
{
    /// <summary>
    /// Contract shared by the in-process loader and the Java-backed wrapper, so callers can drive
    /// either one through the same members; RetryInterval is read back in milliseconds in both
    /// implementations.
    /// </summary>
    public interface ICacheStartupLoader
    {
        LoaderStatus LoaderStatus { get; }
        bool IsCacheLoaderTaskCompleted { get; }
        bool IsCacheloaderEnabled { get; }
        int NoOfRetries { get; set; }
        int RetryInterval { get; set; }
        object UserContext { get; set; }
        LoaderConfig Config { get; set; }
        string DistributionHint { get; }
        void Start();
        void Stop();
        IDictionary<string, RefreshPreference> GetDatasetsToRefresh();


    }
    /// <summary>
    /// Lifecycle order: the constructor loads and initializes the ICacheLoader and throws
    /// ConfigurationException on failure; Start launches the worker thread; LoadCache runs on that
    /// thread and ends by calling Stop, which disposes the loader.
    /// </summary>
    public class CacheStartupLoader : IDisposable, ICacheStartupLoader
    {
        /// <summary>
        /// Created by reflection in Initialize; it stays null when the configured file extension is
        /// neither .dll nor .exe, and Dispose sets it back to null, so every method checks it
        /// before use.
        /// </summary>
        ICacheLoader _cacheLoader;
        
        private readonly string _cacheId;
        
        /// <summary>
        /// Chosen from config.ToLoad: true makes LoadCache call LoadDatasetOnStartup, false makes
        /// it call RefreshDataset.
        /// </summary>
        private bool     _toLoad;
        
        /// <summary>
        /// Held in seconds exactly as configured; only the RetryInterval getter converts it to
        /// milliseconds.
        /// </summary>
        private int      _retryInterval;

        /// <summary>
        /// Stays empty unless config.Tag is set; it is passed as the dataset name to every loader
        /// call and used in log messages.
        /// </summary>
        private string _distributionHint = string.Empty;
        /// <summary>
        /// Guards only the creation and start of the worker thread in Start.
        /// </summary>
        private readonly object _mutex = new object();

        private readonly ILogger _loaderSvcLog;

        private readonly bool   _enabled;
        
        private bool     _isTaskCompleted;

        private bool _isSecurityException;

        private Thread _thread;

        /// <summary>
        /// Only assigned, to Stopped, at the end of LoadCache; before that it holds the enum's
        /// default value.
        /// </summary>
        private LoaderStatus _loaderStatus;

        /// <summary>
        /// Starts as config.UserContext and is replaced by the return value of each load or refresh
        /// call, so a refresh receives whatever the previous call returned.
        /// </summary>
        private object _userContext;

        private bool           _executeCacheLoader;
        
        private int            _noOfRetries;

        private LoaderConfig _config; 

        private const string DefaultDistributionHint ="default dataset";
        /// <summary>
        /// Compared against the distribution hint only to choose the wording of the Init failure
        /// log message.
        /// </summary>
        private const string EventBasedDistributionHint = "EventBasedDistributionDataset";

        string _userName, _password;

        public LoaderStatus LoaderStatus
        {
            get { return _loaderStatus; }
        }

        public bool IsCacheLoaderTaskCompleted
        {
            get { return _isTaskCompleted; }
            set { _isTaskCompleted = value; }
        }

        public bool IsCacheloaderEnabled
        {
            get { return _enabled; }
        }

        public bool ExecuteCacheLoader
        {
            get { return _executeCacheLoader; }
            set { _executeCacheLoader = value; }
        }
               
        public int NoOfRetries
        {
            get { return _noOfRetries; }
            set { _noOfRetries = value; }
        }

        /// <summary>
        /// Converts the stored seconds to the milliseconds Thread.Sleep expects; for example, a
        /// configured value of 5 makes every retry wait 5000 ms. The setter stores the raw value
        /// without conversion.
        /// </summary>
        public int RetryInterval
        {
            get { return (_retryInterval * 1000); }
            set { _retryInterval = value; }
        }

        public object UserContext
        {
            get { return _userContext; }
            set { _userContext = value; }
        }

        public LoaderConfig Config
        {
            get
            {
                return _config;
            }
            set
            {
                _config = value;
            }
        }

        public string DistributionHint
        {
            get { return _distributionHint; }
        }
        #region [IStoppable Implementation]
       
        /// <summary>
        /// Each call creates and starts a new background thread running Run, so the worker does not
        /// keep the process alive; the thread name carries the cache id.
        /// </summary>
        public void Start()
        {
            lock (_mutex)
            {
                this._thread = new Thread(Run);
                this._thread.Name = "Cachestartuploader [ " + this._cacheId + " ] ";
                this._thread.IsBackground = true;
                this._thread.Start();
            }
        }
         
        /// <summary>
        /// Stopping is the same as disposing: the loader is disposed with retries and a live worker
        /// thread is interrupted.
        /// </summary>
        public void Stop()
        {          
           
               Dispose();

        }
        #endregion


        /// <summary>
        /// Constructor
        /// </summary>
        public CacheStartupLoader(LoaderConfig config, string cacheId, ILogger loaderSvcLog)
        {
            
            // When config is null the retry, interval, enabled and context fields keep their
            // defaults, and Initialize then throws ArgumentNullException.
            _cacheId = cacheId;

            if(config != null)
            {
                NoOfRetries = config.Retries;
                _retryInterval = config.RetryInterval;
                _enabled = config.Enabled;
                _userContext = config.UserContext;
            }
            
            _loaderSvcLog = loaderSvcLog;
            this.Config = config;
            // Must run after NoOfRetries and _retryInterval are set, because its Init retry loop
            // reads both.
            Initialize(config);

        }

        /// <summary>
        /// Initializes the CacheLoader
        /// </summary>
        private void Initialize(LoaderConfig config)
        {
            // Thrown before the try block, so this exception reaches the caller unwrapped, unlike
            // the other failures here.
            if (config == null)
            {
                throw new ArgumentNullException("properties");
            }
            try
            {

                // These ConfigurationExceptions are not inside the inner try, so the outer catch
                // rethrows them unchanged.
                if (String.IsNullOrEmpty(config.Assembly))
                {
                    throw new ConfigurationException("Missing assembly name");
                }
                if (String.IsNullOrEmpty(config.ClassName))
                {
                    throw new ConfigurationException("Missing class name");
                }

                // Get assembly and class name.
                //------------------------------------
                string className = config.ClassName;
                string fullName = Convert.ToString(config.FullName);
                string extn = ".dll";

                // The extension defaults to .dll when no full name is given and otherwise comes
                // from the full name, for example ".exe" for "Loader.exe".
                if (!String.IsNullOrEmpty(fullName)) extn = System.IO.Path.GetExtension(fullName);
                
                // A missing startup parameter map becomes an empty dictionary, so Init never
                // receives null parameters.
                System.Collections.Generic.IDictionary<string, string> parameters = config.StartupParams ?? new Dictionary<string, string>();

                _toLoad = config.ToLoad;

                if (!String.IsNullOrEmpty(config.Tag))
                {
                    _distributionHint = config.Tag;
                }
                // Credentials are copied only when both the user name and the password are
                // non-empty; otherwise both fields stay null.
                if (!string.IsNullOrEmpty(config.UserName) && !string.IsNullOrEmpty(config.Password))
                {
                    _userName = config.UserName;
                    _password = config.Password;
                }
               
                    // .NET Client.
                    //------------
                    try
                    {
                        // Any other extension skips loading entirely without an error, leaving
                        // _cacheLoader null so that LoadCache ends at once.
                        if (extn.EndsWith(".dll") || extn.EndsWith(".exe") )
                        {
                            Assembly assm = null;
                            // The assembly is expected under the deployed-assembly directory, in a
                            // subfolder named after the cache id.
                            string path = AppUtil.DeployedAssemblyDir + this._cacheId + System.IO.Path.DirectorySeparatorChar + fullName;
                            try
                            {
                                               
                                assm = System.Reflection.Assembly.LoadFrom(path);
                  
                            }
                            catch (System.IO.FileNotFoundException e)
                            {                               
                                throw new Exception(e.Message);
                            }
                            catch (System.IO.FileLoadException fe)
                            {
                                // When an assembly with the same identity is already loaded, it is
                                // resolved by its full name instead of by path; any other load
                                // failure is rethrown with its message.
                                if (fe.Message.Contains("Assembly with same name is already loaded"))
                                {
                                    assm = Assembly.Load(fullName);
                                }
                                else
                                {
                                    throw new Exception(fe.Message);
                                }
                    
                            }
                            catch (Exception e)
                            {
                               
                                // Any other load error is rethrown with the attempted path in the
                                // message, to help locate a misplaced file.
                                throw new Exception(string.Format("Could not load assembly \"" + path + "\". {0}", e.Message));
                            }

                            if (assm != null)
                            {
                                // CreateInstance returns null when the class name is not found,
                                // which the next check turns into an error; a type that does not
                                // implement ICacheLoader fails the cast with InvalidCastException.
                                _cacheLoader = (ICacheLoader)assm.CreateInstance(className);
                            }

                            if (_cacheLoader == null)
                                throw new Exception("Unable to instantiate " + className);
                            // Init gets NoOfRetries + 1 attempts; with NoOfRetries = 2 it is tried
                            // at i = 0, 1 and 2, and the loop breaks on the first success.
                            for (int i = 0; i <= NoOfRetries; i++)
                            {
                                try
                                {
                                    _cacheLoader.Init(parameters, _cacheId);
                                    break;
                                }
                                catch (Exception e)
                                {
                                    // The wait happens after every failure, including the last
                                    // one, so a final failure is reported one RetryInterval later.
                                    Thread.Sleep(RetryInterval);
                                    if (i == NoOfRetries)
                                    {
                                        if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                                        {
                                            if (_distributionHint.Equals(EventBasedDistributionHint))
                                            {
                                                _loaderSvcLog.Error("GetRefreshedDatasets: for cache name [" + _cacheId + "]      CacheStartupLoader.Initialize() ", e.ToString());
                                            }
                                            else
                                            {
                                                _loaderSvcLog.Error("dataset: " + _distributionHint + " for cache name [" + _cacheId + "]                     CacheStartupLoader.Initialize() ", e.ToString());
                                            }

                                        }
                                        throw e;
                                    }
                                }

                            }

                        }
                    }
                    catch (InvalidCastException)
                    {
                        // Raised when the instance created from the assembly cannot be cast to
                        // ICacheLoader.
                        throw new ConfigurationException("The class specified does not implement ICacheLoader");
                    }
                    catch (Exception e)
                    {
                        // Every other failure in loading, instantiating or Init is wrapped as a
                        // ConfigurationException with the full inner text.
                        throw new ConfigurationException("Configuration Error: " + e);
                    }
            
            }
            catch (ConfigurationException) { throw; }
            catch (Exception e)
            {
                throw new ConfigurationException("Configuration Error: " + e);
            }
        }

        /// <summary>
        /// Worker-thread body: calls the loader once and retries on general failures, then marks
        /// the task complete, sets the status to Stopped and stops itself, whether the load
        /// succeeded or failed.
        /// </summary>
        public void LoadCache()
        {
            int i = 0;
            // The counter allows NoOfRetries + 1 attempts; it is advanced only in the
            // general-exception handlers.
            while (i <= NoOfRetries)
            {
                if (_cacheLoader != null)
                {                   
                    if (_toLoad)
                    {
                        try
                        {
                            // The returned context is kept so that a later refresh can be given
                            // it.
                            _userContext = _cacheLoader.LoadDatasetOnStartup(_distributionHint);
                        }
                        catch (ThreadAbortException) //if stopped forcely
                        {
                            #region [cacheloader ForcefullyStopped]

                            // When the thread is aborted and error logging is on, the message is
                            // logged and the loop restarts with the same attempt count; otherwise
                            // the task is marked complete and the break below ends the loop.
                            String message = "Cache startup loader forcefully stopped for cache name [" + _cacheId + "]" + " with dataset " + _distributionHint;

                            if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                            {
                                _loaderSvcLog.Error("CacheStartupLoader.Load()", message);
                                continue;
                            }

                            _isTaskCompleted = true;
                            #endregion
                        }
                        catch (ThreadInterruptedException) //if stopped forcely
                        {
                            #region [cacheloader ForcefullyStopped]

                            String message = "Cache startup loader forcefully stopped for cache name [" + _cacheId + "]" + " with dataset " + _distributionHint;

                            if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                            {
                                _loaderSvcLog.Error("CacheStartupLoader.Load()", message);
                                continue;
                            }

                            _isTaskCompleted = true;
                            #endregion
                        }
                        catch (Exception e)
                        {
                            // After a general failure the thread waits RetryInterval; once the
                            // last attempt (i == NoOfRetries) fails, the error is logged and the
                            // loop ends, otherwise the next attempt starts.
                            Thread.Sleep(RetryInterval);
                            if (i == NoOfRetries)
                            {
                                if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                                {
                                    _loaderSvcLog.CriticalInfo("CacheStartupLoader.Load()", ("dataset :" + _distributionHint + " ICacheLoader.LoadDatasetOnStartup() Error: " + e.ToString()));
                                }
                                _isTaskCompleted = true;
                                break;
                            }
                            else
                            {
                                i++;
                                continue;
                            }

                        }
                        // Reached after a successful load or a handled stop without logging, and
                        // ends the retry loop.
                        break;
                    }

                    else
                    {
                        try
                        {
                           

                            // The refresh branch passes in the current user context and stores the
                            // new one that the loader returns.
                            _userContext = _cacheLoader.RefreshDataset(_distributionHint, _userContext);
                        }
                        catch (ThreadAbortException) //if stopped forcely
                        {
                            #region [cacheloader ForcefullyStopped]

                            // Handled the same way as the startup branch: log and restart when
                            // logging is on, otherwise mark complete and fall through to the
                            // break.
                            String message = "Cache Refresher forcefully stopped for cache name [" + _cacheId + "]" + " with dataset " + _distributionHint;

                            if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                            {
                                _loaderSvcLog.Error("CacheStartupLoader.Load()", message);
                                continue;
                            }

                            _isTaskCompleted = true;
                            #endregion
                        }
                        catch (ThreadInterruptedException) //if stopped forcely
                        {
                            #region [cacheloader ForcefullyStopped]

                            String message = "Cache Refresher forcefully stopped for cache name [" + _cacheId + "]" + " with dataset " + _distributionHint;

                            if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                            {
                                _loaderSvcLog.Error("CacheStartupLoader.Load()", message);
                                continue;
                            }

                            _isTaskCompleted = true;
                            #endregion
                        }
                        catch (Exception e)
                        {
                            // Same retry rule as the startup branch: wait, then log and stop after
                            // the last attempt or advance the counter and retry.
                            Thread.Sleep(RetryInterval);
                            if (i == NoOfRetries)
                            {
                                if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                                {
                                    _loaderSvcLog.Error("CacheStartupLoader.RefreshDataset()", "dataset :" + _distributionHint + " ICacheLoader.RefreshDataset() Error: " + e.ToString());
                                }
                                _isTaskCompleted = true;
                                break;
                            }
                            else
                            {
                                i++;
                                continue;
                            }
                        }
                        break;
                    }
                }
                else
                {
                    // With no loader instance there is nothing to run, so the loop exits at once
                    // and the completion steps below still run.
                    break;
                }
            }
            // Completion and the Stopped status are set on every exit path of the loop.
            _isTaskCompleted = true;
            this._loaderStatus = LoaderStatus.Stopped;
            // Called from the worker thread itself, so disposing and the interrupt request in
            // Dispose run on this thread.
            Stop();
        }
        /// <summary>
        /// Disposes the ICacheLoader with retries, drops the reference and interrupts a live worker
        /// thread; all exceptions are swallowed, and general ones are logged.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_cacheLoader != null)
                {
                    int i = 0;
                    // The counter is incremented only after a failure, and the loop breaks when it
                    // reaches NoOfRetries; with NoOfRetries = 3 Dispose is tried at most three
                    // times, and with 0 it is tried once.
                    while (i <= NoOfRetries)
                    {
                        try
                        {
                            _cacheLoader.Dispose();
                            break;
                        }
                        catch (ThreadAbortException) // if fails forcefully try again after couple of seconds
                        {
                            i++;
                            Thread.Sleep(RetryInterval);
                            if (i == NoOfRetries)
                                break;
                        }
                        catch (ThreadInterruptedException) // if fails forcefully try again after couple of seconds
                        {
                            i++;
                            Thread.Sleep(RetryInterval);
                            if (i == NoOfRetries)
                                break;
                        }
                        catch (Exception e)
                        {
                            i++;
                            Thread.Sleep(RetryInterval);
                            if (i == NoOfRetries)
                            {
                                if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                                {
                                    _loaderSvcLog.Error("ICacheLoader.Stop() Error: " + e.ToString());
                                }
                                break;
                            }
                        }
                    }
                    // Cleared whether disposal succeeded or not, so a second Dispose call skips
                    // this block and GetDatasetsToRefresh returns null.
                    _cacheLoader = null;
                }
                // Interrupting wakes the worker if it is blocked in Thread.Sleep between retries;
                // Run swallows the resulting ThreadInterruptedException.
                if (_thread != null && _thread.IsAlive)
                {
                    _thread.Interrupt();
                }
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
            catch (Exception e)
            {
                if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                {
                    _loaderSvcLog.Error("ICacheLoader.Stop():", e.ToString());
                }
            }
        }

       
        /// <summary>
        /// The thread method
        /// </summary>
        public void Run()
        {
            // Thread entry point used by Start: abort and interrupt exceptions end the thread
            // silently, and any other error is logged with the cache id.
            try
            {
                LoadCache();
            }
            catch (ThreadAbortException) { }
            catch (ThreadInterruptedException) { }
            catch (Exception e)
            {
                if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                {
                    _loaderSvcLog.Error("CacheLoader.Run():", "Error while loading " + this._cacheId + " " + e.ToString());
                }
            }
        }


        /// <summary>
        /// Asks the loader which datasets need a refresh, passing the configured tag list; it
        /// returns null when there is no loader or the call fails.
        /// </summary>
        public IDictionary<string, RefreshPreference> GetDatasetsToRefresh()
        {
            IDictionary<string, RefreshPreference> refreshTypeForDatasets = null;

            IDictionary<string, object> tagList=new Dictionary<string, object>();
            try
            {
                if (_cacheLoader != null)
                {
                    if (this.Config != null && this.Config.TagList != null)
                    {
                        // Tags are copied into a new dictionary with string keys, so the loader
                        // receives a separate map rather than the config's own list.
                        foreach (KeyValuePair<string, object> tag in this.Config.TagList)
                        {
                            tagList.Add(tag.Key.ToString(), tag.Value);
                        }
                    }
                   refreshTypeForDatasets = _cacheLoader.GetDatasetsToRefresh(tagList);
                }
            }
            catch (Exception e)
            {
                if (_loaderSvcLog != null && _loaderSvcLog.IsErrorEnabled)
                {
                    _loaderSvcLog.Error("CacheStartupLoader.GetDatasetsToRefresh()", "ICacheLoader.GetDatasetsToRefresh() Error: " + e.ToString());
                }
            }
            // Null here means no loader or an error, unlike the Java wrapper, which returns an
            // empty dictionary in those cases.
            return refreshTypeForDatasets;
        }
    }

    /// <summary>
    /// Holds a loader together with a last-alive timestamp and a wait-retry counter; only the
    /// loader is set by the constructor.
    /// </summary>
    public class CacheStartupLoaderInfo
    {
        public ICacheStartupLoader Loader { get; set; }
        public DateTime LastAliveTimestamp { get; set; }
        public int WaitRetries { get; set; }

        public CacheStartupLoaderInfo(ICacheStartupLoader loader)
        {
            Loader = loader;
        }
    }
    /// <summary>
    /// Proxy that implements ICacheStartupLoader by calling methods of a Java CacheStartupLoader
    /// object through the JNI bridge, converting arguments and results between .NET and Java types
    /// on every call.
    /// </summary>
    public class JavaCacheStartupLoader : JObject, ICacheStartupLoader
    {
        private static readonly JClass _cacheStartupLoader;
        private static readonly JConstructor _ctr;
        private static readonly JMethod _start;
        private static readonly JMethod _stop;
        private static readonly JMethod _getRefreshedDatasets;
        private static readonly JMethod _getLoaderStatus;
        private static readonly JMethod _getIsCacheLoaderTaskCompleted;
        private static readonly JMethod _getIsCacheloaderEnabled;
        private static readonly JMethod _getNoOfRetries;
        private static readonly JMethod _getRetryInterval;
        private static readonly JMethod _getConfig;
        private static readonly JMethod _getDistributionHint;
        private static readonly JMethod _getUserContext;
        private static readonly JMethod _setNoOfRetries;
        private static readonly JMethod _setRetryInterval;
        private static readonly JMethod _setConfig;
        private static readonly JMethod _setUserContext;
        private ILogger _logger;
        /// <summary>
        /// Resolves the Java class, its constructor and all method handles once for the type, using
        /// JNI signatures; every instance member then calls through these shared handles.
        /// </summary>
        static JavaCacheStartupLoader()
        {
            _cacheStartupLoader = JClass.ForName("Alachisoft/NCache/SocketServer/CacheLoader/CacheStartupLoader");
            // The Java constructor takes a loader config and two strings, which the instance
            // constructor supplies as the cache id and the logger level.
            _ctr = _cacheStartupLoader.GetConstructor("(LAlachisoft/NCache/Common/CacheLoader/LoaderConfig;Ljava/lang/String;Ljava/lang/String;)V");
            _start = _cacheStartupLoader.GetMethod("start", "()V");
            _stop = _cacheStartupLoader.GetMethod("stop", "()V");
            _getRefreshedDatasets = _cacheStartupLoader.GetMethod("getRefreshedDatasets", "()Ljava/util/Map;");
            _getLoaderStatus = _cacheStartupLoader.GetMethod("getLoaderStatus", "()LAlachisoft/NCache/Common/Enum/LoaderStatus;");
            _getIsCacheLoaderTaskCompleted = _cacheStartupLoader.GetMethod("getIsCacheLoaderTaskCompleted", "()Z");
            _getIsCacheloaderEnabled = _cacheStartupLoader.GetMethod("getIsCacheloaderEnabled", "()Z");
            _getNoOfRetries = _cacheStartupLoader.GetMethod("getNoOfRetries", "()I");
            _getRetryInterval = _cacheStartupLoader.GetMethod("getRetryInterval", "()I");
            _getConfig = _cacheStartupLoader.GetMethod("getConfig", "()LAlachisoft/NCache/Common/CacheLoader/LoaderConfig;");
            _getDistributionHint = _cacheStartupLoader.GetMethod("getDistributionHint", "()Ljava/lang/String;");
            _getUserContext = _cacheStartupLoader.GetMethod("getUserContext", "()Ljava/lang/Object;");
            _setNoOfRetries = _cacheStartupLoader.GetMethod("setNoOfRetries", "(I)V");
            _setRetryInterval = _cacheStartupLoader.GetMethod("setRetryInterval", "(I)V");
            _setConfig = _cacheStartupLoader.GetMethod("setConfig", "(LAlachisoft/NCache/Common/CacheLoader/LoaderConfig;)V");
            _setUserContext = _cacheStartupLoader.GetMethod("setUserContext", "(Ljava/lang/Object;)V");

        }
        public LoaderStatus LoaderStatus
        {
            get
            {
                // A null Java status maps to the default LoaderStatus value; otherwise the Java
                // enum is converted to its numeric value and cast.
                JObject jObject = _getLoaderStatus.CallObject(this);
                if (jObject == null)
                    return default(LoaderStatus);
                return (LoaderStatus)JCacheLoaderUtil.GetLoaderStatusValue(jObject);
            }
        }
        public bool IsCacheLoaderTaskCompleted => _getIsCacheLoaderTaskCompleted.CallBoolean(this);
        public bool IsCacheloaderEnabled => _getIsCacheloaderEnabled.CallBoolean(this);
        public int NoOfRetries
        {
            get => _getNoOfRetries.CallInt(this);
            set => _setNoOfRetries.CallVoid(this, value);
        }
        public int RetryInterval
        {
            // Like the .NET loader, the getter turns the Java value from seconds into
            // milliseconds, for example 5 into 5000, while the setter sends the raw value.
            get => _getRetryInterval.CallInt(this) * 1000;
            set => _setRetryInterval.CallVoid(this, value);
        }
        public object UserContext
        {
            get
            {
                JObject jObject = _getUserContext.CallObject(this);
                if (jObject == null)
                    return null;
                // The Java object is read as a byte array, so the context comes back as byte[] no
                // matter what type was set.
                return (byte[])((JArray)new JByteArray(jObject)).Elements;
            }
            set => _setUserContext.CallVoid(this, value);
        }
        public LoaderConfig Config
        {
            get
            {
                // The Java config is converted back into a new LoaderConfig on each read, and a
                // null Java result gives null.
                return (_getConfig.CallObject(this) is var jObject ? jObject == null ? null : DotNetJavaUtility.GetLoaderConfigFromJLoaderConfig(new JLoaderConfig(jObject)) : null);
            }
            set
            {
                // Assigning null does nothing, so the Java side keeps its previous config.
                if (value != null)
                    _setConfig.CallVoid(this, DotNetJavaUtility.GetJLoaderConfigFromLoaderConfig(value));
            }
        }
        public string DistributionHint
        {
            get
            {
                // Converts the Java string to a .NET string, and returns null when Java returns
                // null.
                return (_getDistributionHint.CallObject(this) is var jObject ? jObject == null ? null : JUTFString.toString(jObject) : null);
            }
        }
        /// <summary>
        /// The config is converted to its Java form before the Java object is created; the .NET
        /// logger is kept only to report errors from calls into Java.
        /// </summary>
        public JavaCacheStartupLoader(
          LoaderConfig config,
          string cacheId,
          string loggerLevel,
          ILogger logger)
          : base(JavaCacheStartupLoader._ctr, DotNetJavaUtility.GetJLoaderConfigFromLoaderConfig(config), new JUTFString(cacheId), new JUTFString(loggerLevel))
        {
            this._logger = logger;
        }
        /// <summary>
        /// Failures from the Java call are logged, not thrown, so a caller cannot tell from Start
        /// whether the loader started.
        /// </summary>
        public void Start()
        {
            try
            {
                _start.CallVoid(this);
            }
            catch (Exception ex)
            {
                this._logger.Error("CacheStartupLoader.Start()", ex.ToString());
            }
        }
        public void Stop()
        {
            try
            {
                _stop.CallVoid(this);
            }
            catch (Exception ex)
            {
                this._logger.Error("CacheStartupLoader.Stop()", ex.ToString());
            }
        }
        /// <summary>
        /// Converts the Java map of dataset names to refresh preferences into a .NET dictionary; it
        /// returns an empty dictionary when Java returns null or the conversion fails.
        /// </summary>
        public IDictionary<string, RefreshPreference> GetDatasetsToRefresh()
        {
            IDictionary<string, RefreshPreference> dictionary = new Dictionary<string, RefreshPreference>();
            try
            {
                JObject result = _getRefreshedDatasets.CallObject(this);
                if (result != null)
                {
                    dictionary = new Dictionary<string, RefreshPreference>();
                    JHashMap map = new JHashMap(result);
                    // Iterates the Java key set, converting each key to a string and looking up
                    // its value to convert it to RefreshPreference.
                    JIterator iterator = map.KeySet().Iterator();
                    while (iterator.HasNext())
                    {
                        JObject key = iterator.Next();
                        JObject value = map.Get(key);
                        dictionary.Add(JUTFString.toString(key), (RefreshPreference)JCacheLoaderUtil.GetRefreshPreferenceValue(value));
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger != null && _logger.IsErrorEnabled)
                {
                    _logger.Error("CacheStartupLoader.GetDatasetsToRefresh()", "ICacheLoader.GetDatasetsToRefresh() Error: " + ex.ToString());
                }
            }
            // Returns an empty dictionary on failure as well, and any entries added before the
            // error are kept.
            return dictionary;
        }

    }
}
