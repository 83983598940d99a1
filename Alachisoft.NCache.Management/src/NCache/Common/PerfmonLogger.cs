/*
 * Manages Windows Performance Logs and Alerts data collector sets that record performance counters
 * for caches into CSV files under a PerfmonLogs tree. The constructor builds the category list and
 * the folder layout. CreateSet builds a counter list through GetCounterList,
 * GetCountersfromCategory and GetInstanceName, then commits and starts a set and records it in a
 * case-insensitive dictionary and its display name in a second list. Background threads keep that
 * state current: ManagementTasks periodically prunes old segment folders and checks in-proc
 * instances, and GetRunningSets reattaches or deletes sets found on the machine. StopCollector,
 * ManageHotApplicable and Dispose stop and delete sets, GetPerfmonLogFiles joins the two newest
 * CSV segments of a set, and some updates to the shared collections happen under _lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Common.Enum;
using System.IO;
using Alachisoft.NCache.Management;
using PlaLibrary;
using System.Threading;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// On Linux the constructor returns before the dictionary and folders exist and StartCollector
    /// returns false, so no collector sets are made there.
    /// </summary>
    internal class PerfmonLogger : IPerfmonLogger, IDisposable
    {
        /// <summary>
        /// Counter categories sampled for every cache, in this order. GetCounterList gives replica
        /// counters only to the entry at index 0, so the cache's own category has to stay first.
        /// </summary>
        public IList<string> categories = new List<string>();

        /// <summary>
        /// Live sets, keyed by the lower-cased cache name for out-proc caches and by the counter
        /// instance name for in-proc caches. It stays null on Linux and becomes null after Dispose.
        /// </summary>
        Dictionary<string, PlaLibrary.IDataCollectorSet> _collectorSetsdict;
        /// <summary>
        /// Display names of the sets this object created or adopted. DeleteLogs walks this list to
        /// find each set's folder, because CreateSet ends RootPath with the display name.
        /// </summary>
        IList<string> _collectorIntervalList = new List<string>();
        /// <summary>
        /// Created once by ManagementThreadTasks and interrupted by Dispose.
        /// </summary>
        Thread _managementThread;
        /// <summary>
        /// Created once, and only on Windows, by ManagerServiceRestart to run GetRunningSets.
        /// </summary>
        Thread _getRunningSetsThread;
        /// <summary>
        /// Root of the PerfmonLogs tree. Every set's RootPath and every pruning path is built under
        /// it.
        /// </summary>
        public string _path;
        /// <summary>
        /// Loop flag for ManagementTasks. Only the constructor's Windows path sets it to true, so
        /// on Linux the management loop ends at once.
        /// </summary>
        bool _managementTask;
        /// <summary>
        /// Folder that DeletePreviousDirectories moves CSV files into when PerfmonArchive is on.
        /// </summary>
        private string _archive;
        /// <summary>
        /// Taken when sets are adopted, created or removed in some paths, while reading logs, and
        /// around each folder deletion.
        /// </summary>
        private readonly object _lock = new object();
        bool _logsDeleted;
        /// <summary>
        /// Longest time StopAndDeleteSet waits for a set to leave the running or pending state. At
        /// one check every 500 ms, that is about 120 checks before Delete is tried anyway.
        /// </summary>
        static readonly TimeSpan CollectorStopTimeout = TimeSpan.FromSeconds(60);

        public PerfmonLogger()
        {
            // Disable PerfMon for Unix
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return;

            try
            {
                if (_collectorSetsdict == null)
                {
                    // Keys are compared ignoring case, so "Orders" and "orders" refer to the same
                    // entry even where a caller does not lower-case the key.
                    _collectorSetsdict = new Dictionary<string, IDataCollectorSet>(StringComparer.CurrentCultureIgnoreCase);
                    // Index 0 is the cache's own category; GetCounterList depends on that
                    // position.
                    categories.Add("NCache");
                    categories.Add(".NET CLR Memory");
                    categories.Add("Processor");
                    categories.Add("NCache Client");
                    categories.Add("Process");
                }

                if (_path == null)
                {
                    try
                    {
                        // Builds PerfmonLogs with Server/Outproc, Server/Inproc, Client,
                        // Client-Caches and Archive. The Client-Caches/Inproc and Outproc folders
                        // that CreateSet uses for client caches are not created here.
                        _path = Path.Combine(AppUtil.InstallDir, "log-files" + Path.DirectorySeparatorChar.ToString() + "PerfmonLogs");
                        if (!Directory.Exists(_path))
                        {
                            Directory.CreateDirectory(_path);
                        }

                        // The Outproc and Inproc folders are created only when Server itself is
                        // new. If Server already exists without them, they are not added.
                        if (!Directory.Exists(Path.Combine(_path, "Server")))
                        {
                            Directory.CreateDirectory(Path.Combine(_path, "Server"));
                            if (!Directory.Exists(Path.Combine(_path, "Server" + Path.DirectorySeparatorChar.ToString() + "Outproc")))
                            {
                                Directory.CreateDirectory(Path.Combine(_path, "Server" + Path.DirectorySeparatorChar.ToString() + "Outproc"));
                            }

                            if (!Directory.Exists(Path.Combine(_path, "Server" + Path.DirectorySeparatorChar.ToString() + "Inproc")))
                            {
                                Directory.CreateDirectory(Path.Combine(_path, "Server" + Path.DirectorySeparatorChar.ToString() + "Inproc"));
                            }
                        }

                        if (!Directory.Exists(Path.Combine(_path, "Client")))
                        {
                            Directory.CreateDirectory(Path.Combine(_path, "Client"));
                        }

                        if (!Directory.Exists(Path.Combine(_path, "Client-Caches")))
                        {
                            Directory.CreateDirectory(Path.Combine(_path, "Client-Caches"));
                        }

                        _archive = Path.Combine(AppUtil.InstallDir, "log-files" + Path.DirectorySeparatorChar.ToString() + "PerfmonLogs" + Path.DirectorySeparatorChar.ToString() + "Archive");
                        if (!Directory.Exists(_archive))
                        {
                            Directory.CreateDirectory(_archive);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A folder failure is only logged, and the flags below are still set, so
                        // the management loop still runs.
                        AppUtil.LogEvent("Error while creating directory:  " + ex.ToString(), EventLogEntryType.Error);
                    }

                    // Lets the ManagementTasks loop run once ManagementThreadTasks starts the
                    // thread; the constructor does not start it.
                    _managementTask = true;
                    _logsDeleted = false;
                }
            }
            catch (Exception ex)
            {
                // Any other setup failure is logged and leaves the object partly built.
                AppUtil.LogEvent("Exception caught while initializing dic: " + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Builds, commits and starts one collector set for a cache unless its lower-cased name is
        /// already a key. Every failure, from the cache lookup through Commit, is swallowed. In
        /// that case no entry is added, and StartCollector still reports success.
        /// </summary>
        public void CreateSet(string cacheid, int pid, bool inproc, string instanceName, bool containsReplica)
        {
            try
            {
                if (!_collectorSetsdict.ContainsKey(cacheid.ToLower()))
                {
                    // The cache type from the server's cache info decides the folder below.
                    CacheInfo cacheInfo = CacheServer.Instance.GetCacheInfo(cacheid);
                    PlaLibrary.IDataCollectorSet dataCollectorSet = new PlaLibrary.DataCollectorSetClass();
                    string path = null;

                    // Client caches go under Client-Caches, split by the inproc flag. Clustered
                    // caches always go under Server/Outproc. Local caches go under Server/Inproc
                    // or Server/Outproc. A type that matches none of these leaves path null.
                    if (cacheInfo.CacheProps.CacheType == "client-cache")
                    {
                        if (inproc)
                            path = Path.Combine(_path, "Client-Caches" + Path.DirectorySeparatorChar.ToString() + "Inproc");
                        else
                            path = Path.Combine(_path, "Client-Caches" + Path.DirectorySeparatorChar.ToString() + "Outproc");
                    }

                    if (cacheInfo.CacheProps.CacheType == "clustered-cache")
                    {
                        path = Path.Combine(_path, "Server" + Path.DirectorySeparatorChar.ToString() + "Outproc");
                    }

                    if (cacheInfo.CacheProps.CacheType == "local-cache")
                    {
                        if (inproc)
                            path = Path.Combine(_path, "Server" + Path.DirectorySeparatorChar.ToString() + "Inproc");
                        else
                            path = Path.Combine(_path, "Server" + Path.DirectorySeparatorChar.ToString() + "Outproc");
                    }

                    // Counters are gathered with the real cache name, before the name is replaced
                    // for in-proc instances below.
                    string[] counters = GetCounterList(cacheid, pid, inproc, instanceName, containsReplica);

                    // The cache-name tag keeps the real cache name. GetRunningSets and Dispose
                    // read it back to match sets on the machine to caches.
                    dataCollectorSet.SetValue("cache-name", cacheid.ToLower());
                    // For in-proc caches, file and set names use the instance's name_pid_port
                    // form. For example, instance "web-42:8250" gives "web_42_8250", so two
                    // processes hosting the same cache get separate sets.
                    if (inproc)
                        cacheid = GetInprocInstanceNameOrPort(instanceName, false);

                    // The display name is the name stamped with the current time to the second. It
                    // is also the set's name at Commit and the last folder of RootPath.
                    string timeFileName = GetFileName(cacheid.ToLower(), true);

                    // Segments roll over every PerfmonInterval seconds into numbered subfolders,
                    // and numbering starts at 32. SubdirectoryFormatPattern is assigned twice, and
                    // the second value is the one committed.
                    dataCollectorSet.SerialNumber = 32;
                    dataCollectorSet.SubdirectoryFormatPattern = @"yyyyMMdd\-NNNNNN";
                    dataCollectorSet.SubdirectoryFormat = PlaLibrary.AutoPathFormat.plaSerialNumber;
                    dataCollectorSet.Segment = true;
                    dataCollectorSet.SegmentMaxDuration = (uint)ServiceConfiguration.PerfmonInterval;
                    dataCollectorSet.DisplayName = timeFileName;
                    dataCollectorSet.SubdirectoryFormatPattern = @"yyyy\-MM";
                    dataCollectorSet.RootPath = path + Path.DirectorySeparatorChar.ToString() + timeFileName;

                    // A single performance-counter collector holds every counter path for the set.
                    // Its file name adds the machine name and the interval after the cache name.
                    dataCollectorSet.DataCollectors.Add(GetCollector(dataCollectorSet, cacheid.ToLower(), counters));
                    if (inproc)
                    {
                        dataCollectorSet.SetValue("is-inproc", "true");
                        dataCollectorSet.SetValue("instance-name", instanceName);
                    }

                    else
                        dataCollectorSet.SetValue("is-inproc", "false");

                    // The ncache-cache tag lets Dispose and GetRunningSets pick this program's
                    // sets out of all sets on the machine. is-replica stores "True" or "False", as
                    // produced by bool.ToString.
                    dataCollectorSet.SetValue("ncache-cache", "true");
                    dataCollectorSet.SetValue("is-replica", containsReplica.ToString());

                    // plaCreateNew makes Commit fail if a set with this name already exists.
                    // Because the name is time-stamped to the second, that happens only for a
                    // second create of the same name within the same second.
                    dataCollectorSet.Commit(timeFileName, null, PlaLibrary.CommitMode.plaCreateNew);
                    
                    // start(false) starts the set without waiting for it to reach the running
                    // state.
                    dataCollectorSet.start(false);

                    // Out-proc sets are keyed by the lower-cased cache name and in-proc sets by
                    // the instance name. These are the keys that StopCollector and
                    // StartInprocCache look up.
                    lock (_lock)
                    {
                        if (!inproc)
                        {
                            _collectorSetsdict.Add(cacheid.ToLower(), dataCollectorSet);
                        }
                        else
                        {
                            _collectorSetsdict.Add(instanceName, dataCollectorSet);
                        }
                        // Listing the display name here makes DeleteLogs prune this set's segment
                        // folders.
                        _collectorIntervalList.Add(dataCollectorSet.DisplayName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Restarts a tracked set that is not running, or asks CreateSet for a new one. Returns
        /// false on Linux or when an exception reaches this method. Otherwise it returns true,
        /// including when CreateSet failed quietly.
        /// </summary>
        public bool StartCollector(PlaLibrary.IDataCollectorSet set, string cacheid, int pid, bool inproc, string instanceName, bool containsReplica)
        {
            OSInfo osInfo = OSInfo.Windows;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                osInfo = OSInfo.Unix;

            if (osInfo == OSInfo.Unix)
            {
                // Skipping starting collector for Unix
                return false;
            }

            try
            {
                // Lookup uses cacheid as passed; because the comparer ignores case, "Orders" finds
                // a set stored as "orders".
                if (_collectorSetsdict.ContainsKey(cacheid))
                {
                    // The found set replaces the set argument. A set that is already running is
                    // left alone.
                    _collectorSetsdict.TryGetValue(cacheid, out set);
                    if (set != null && set.Status != DataCollectorSetStatus.plaRunning)
                    {
                        set.start(false);
                    }
                }
                else
                {
                    this.CreateSet(cacheid, pid, inproc, instanceName, containsReplica);
                }
            }
            catch (Exception ex)
            {
                AppUtil.LogEvent("Exception occured while starting Collector set for '" + cacheid + "' " + ex.ToString(),
                    System.Diagnostics.EventLogEntryType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a counter collector on the set that writes comma-separated logs, samples every 5
        /// seconds and overwrites an existing file of the same name. Returns null if creation or
        /// any property assignment throws.
        /// </summary>
        internal static PlaLibrary.IPerformanceCounterDataCollector GetCollector(PlaLibrary.IDataCollectorSet set, string cacheid, string[] counters)
        {
            try
            {
                PlaLibrary.IPerformanceCounterDataCollector perf = (PlaLibrary.IPerformanceCounterDataCollector)set.DataCollectors.CreateDataCollector(
                    PlaLibrary.DataCollectorType.plaPerformanceCounter);

                perf.FileName = GetFileName(cacheid, false);
                perf.LogFileFormat = PlaLibrary.FileFormat.plaCommaSeparated;
                perf.SampleInterval = 5;
                perf.LogOverwrite = true;
                perf.PerformanceCounters = counters;

                return perf;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Method to generate the list of counters that will be logged.
        /// </summary>
        /// <param name="cacheid"></param>
        /// <returns></returns>
        private string[] GetCounterList(string cacheid, int pid, bool inproc, string instance, bool containsReplica)
        {
            List<string> counterList = new List<string>();
            string[] counterbyCategory = null;

            for (int index = 0; index < categories.Count(); index++)
            {
                counterbyCategory = GetCountersfromCategory(categories.ElementAt(index), cacheid, pid, inproc, instance);
                if (counterbyCategory != null)
                    counterList.AddRange(counterbyCategory);

                if (containsReplica && index == 0)
                {
                    counterbyCategory = GetCountersfromCategory(categories.ElementAt(index), cacheid + "-replica", pid, inproc, instance);
                    if (counterbyCategory != null)
                        counterList.AddRange(counterbyCategory);
                }
            }

            return counterList.ToArray();
        }

        /// <summary>
        /// Method to get all the counter of specific category
        /// </summary>
        /// <param name="category">name of the category</param>
        /// <returns></returns>
        private string[] GetCountersfromCategory(string category, string cacheid, int pid, bool inproc, string instance)
        {
            try
            {

                PerformanceCounter[] counter = null;
                System.Diagnostics.PerformanceCounterCategory perfCatCache = System.Diagnostics.PerformanceCounterCategory.GetCategories().First(c => c.CategoryName == category);
                string[] instances = perfCatCache.GetInstanceNames();
                string instanceName = GetInstanceName(category, pid, cacheid, inproc, instance);
                // A null or absent instance name matches nothing, so the category contributes no
                // counters instead of failing.
                if (instances.Contains(instanceName))
                    counter = perfCatCache.GetCounters(instanceName);

                List<string> counterList = new List<string>();
                if (counter != null)
                {
                    for (int i = 0; i < counter.Count(); i++)
                    {
                        if (counter[i].CounterType != System.Diagnostics.PerformanceCounterType.AverageCount64)
                            counterList.Add(@"\" + category + "(" + instanceName + ")" + @"\" + counter[i].CounterName);
                    }
                }

                return counterList.ToArray();
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Method to generate the instance name in order to get
        /// the counters of that instance in the future.
        /// </summary>
        /// <param name="category">The name of the perfmon category</param>
        /// <param name="pid">the pid of the process if it is the category is .Net Process Memory Total</param>
        /// <param name="cacheName">The cacheid used to generate the name of the instance</param>
        /// <param name="inproc">If true, cache is running in-proc with the app</param>
        /// <param name="instance">The instancename of the cache, if it is an inproc instance</param>
        /// <returns></returns>
        private string GetInstanceName(string category, int pid, string cacheName, bool inproc, string instance)
        {
            string instanceName = null;
            if (!string.IsNullOrEmpty(category))
            {
                switch (category)
                {
                    case "NCache":
                        if (!inproc) instanceName = cacheName.ToLower();
                        else instanceName = instance;
                        break;
                    case ".NET CLR Memory":
                        instanceName = this.GetProcessInstancename(pid);
                        break;
                    case "Process":
                        instanceName = this.GetProcessInstancename(pid);
                        break;
                    case "Processor":
                        instanceName = "_Total";
                        break;
                    case "NCache Client":
                        instanceName = cacheName.ToLower();
                        break;

                }
            }
            return instanceName;
        }

        /// <summary>
        /// Method to get Instance Name for a specific process.
        /// </summary>
        /// <param name="pid"></param>
        /// <returns></returns>
        private string GetProcessInstancename(int pid)
        {
            PerformanceCounterCategory category = new PerformanceCounterCategory("Process");
            string[] instances = category.GetInstanceNames();
            try
            {
                foreach (string instance in instances)
                {
                    if (instance.ToLower().StartsWith("alachisoft.ncache.cachehost"))
                    {
                        using (PerformanceCounter counter = new PerformanceCounter("Process", "ID Process", instance, true))
                        {
                            if ((int)counter.RawValue == pid)
                                return instance;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return null;
        }

        /// <summary>
        /// Drops the set from the dictionary at once and stops and deletes it on a thread-pool
        /// thread, so the caller does not wait up to CollectorStopTimeout. The key is the cache id
        /// for out-proc caches and the instance name for in-proc ones, matching CreateSet. Returns
        /// false for an empty cache id or an unknown key, and the display name stays in
        /// _collectorIntervalList.
        /// </summary>
        public bool StopCollector(string cacheId, bool inproc, string instance)
        {
            PlaLibrary.IDataCollectorSet set;

            if (string.IsNullOrEmpty(cacheId)) 
                return false;

            string key;

            if (!inproc)
                key = cacheId;
            else
                key = instance;

            if (!_collectorSetsdict.TryGetValue(key, out set)) 
                return false;

            // The entry is removed before the stop finishes, so a StartCollector call for the same
            // key right afterwards builds a new set instead of finding the stopping one.
            _collectorSetsdict.Remove(key);

            if (set != null)
            {
                ThreadPool.QueueUserWorkItem(_ => StopAndDeleteSet(set, key));
            }

            return true;
        }

        /// <summary>
        /// Checks every 500 ms until the set leaves the running or pending state, or
        /// CollectorStopTimeout passes, then deletes it whether or not the stop finished. A set
        /// that was not running is deleted directly. Failures are logged here because this runs on
        /// a pool thread with no caller to catch them.
        /// </summary>
        private static void StopAndDeleteSet(IDataCollectorSet set, string key)
        {
            try
            {
                if (set.Status == DataCollectorSetStatus.plaRunning)
                {
                    set.Stop(false);
                    DateTime deadline = DateTime.UtcNow + CollectorStopTimeout;
                    while (DateTime.UtcNow < deadline &&
                           (set.Status == DataCollectorSetStatus.plaRunning || set.Status == DataCollectorSetStatus.plaPending))
                    {
                        Thread.Sleep(500);
                    }
                }

                set.Delete();
            }
            catch (Exception ex)
            {
                AppUtil.LogEvent(
                    "Exception occured while stopping collector set for '" + key + "' " + ex.ToString(),
                    EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Joins the cache id and the local time down to the second with hyphens, without zero
        /// padding, so a month of 3 appears as "-3-". The display form is
        /// id-year-month-day-hour-minute-second, and the file form inserts the machine name and
        /// PerfmonInterval after the id. Two calls for one id within the same second return the
        /// same name, and a null id returns null.
        /// </summary>
        public static String GetFileName(string cacheid, bool displayName)
        {
            if (cacheid != null)
            {
                if (displayName)
                {
                    return cacheid + "-" + DateTime.Now.Year.ToString() + "-" +
                       DateTime.Now.Month.ToString() + "-" +
                       DateTime.Now.Day.ToString() + "-" +
                       DateTime.Now.Hour.ToString() + "-" +
                       DateTime.Now.Minute.ToString() + "-" +
                       DateTime.Now.Second.ToString();
                }
                else
                {
                    return cacheid + "-" + Environment.MachineName.ToString() + "-" + ServiceConfiguration.PerfmonInterval.ToString() +
                    "-" + DateTime.Now.Year.ToString() + "-" +
                    DateTime.Now.Month.ToString() + "-" +
                    DateTime.Now.Day.ToString() + "-" +
                    DateTime.Now.Hour.ToString() + "-" +
                    DateTime.Now.Minute.ToString() + "-" +
                    DateTime.Now.Second.ToString();
                }

            }

            return null;
        }

        /// <summary>
        /// Starts the background management loop once. Later calls find the field already set and
        /// do nothing, even after that thread has ended.
        /// </summary>
        public void ManagementThreadTasks()
        {
            try
            {
                if (_managementThread == null)
                {
                    _managementThread = new Thread(ManagementTasks);
                    _managementThread.IsBackground = true;
                    _managementThread.Name = "ManagementThread";
                    _managementThread.Start();
                }
            }
            catch (Exception e)
            {
                // Any other failure to start the thread is swallowed as well.
                if (e is ThreadAbortException)
                {
                    // Manager service is being shutted down
                    // thus No need to further process
                    return;
                }
            }
        }

        /// <summary>
        /// Runs GetRunningSets once on a background thread on Windows. This brings sets already
        /// present on the machine under this object's tracking.
        /// </summary>
        public void ManagerServiceRestart()
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && _getRunningSetsThread == null)
                {
                    _getRunningSetsThread = new Thread(GetRunningSets);
                    _getRunningSetsThread.IsBackground = true;
                    _getRunningSetsThread.Name = "GetRunningSets";
                    _getRunningSetsThread.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mangement tasks that are performed i.e. remove directories and start inproc cache.
        /// </summary>
        public void ManagementTasks()
        {
            try
            {
                Thread.Sleep(10000);

                while (_managementTask)
                {

                    if (ServiceConfiguration.PerfmonEnable)
                    {
                        DeleteLogs();

                        StartInprocCache();
                    }

                    Thread.Sleep(15000);
                }
            }
            catch
            {
            }
        }

        //This method is used to remove Older directories that are greater then 4. Again in 4 two are inproc and outprocs
        // Remaing two are for switching between the logs.
        public void DeleteLogs()
        {
            try
            {
                if (_collectorIntervalList != null && _collectorIntervalList.Count > 0)
                {
                    foreach (string displayName in _collectorIntervalList)
                    {
                        SaveLatestDirectories("Server", displayName, false);
                        SaveLatestDirectories("Client-Caches", displayName, false);
                        SaveLatestDirectories("Client", displayName, true);
                    }
                }
            }
            catch (Exception e)
            {
                if (e is ThreadAbortException)
                {
                    // Manager service is being shutted down
                    // thus No need to further process
                    return;
                }
            }
        }

        /// <summary>
        /// Used with instance names read from the cache's own counter category by StartInprocCache
        /// and GetRunningSets.
        /// </summary>
        public int GetInprocProcessID(string instanceName)
        {
            int pid = 0;
            try
            {
                // In-proc instance names have the form "name-pid:port", so "app-1234:9800" gives
                // 1234. Any parse failure gives 0.
                pid = Convert.ToInt32(instanceName.Split('-')[1].Split(':')[0]);
            }
            catch
            {
                pid = 0;
            }
            return pid;
        }
        /// <summary>
        /// Splits at the first hyphen, then at colons. With port true, "web-42:8250" gives "8250";
        /// with port false it gives "web_42_8250". A name without a hyphen or a colon fails on
        /// indexing and returns null.
        /// </summary>
        public static string GetInprocInstanceNameOrPort(string instanceName, bool port)
        {
            try
            {
                string[] categoryName = instanceName.Split('-');
                string[] array = categoryName[1].Split(':');

                if (port && array != null && array[1] != null)
                    return array[1];
                else if (categoryName[0] != null && array[0] != null && array[1] != null)
                    return categoryName[0] + "_" + array[0] + "_" + array[1];
                else
                    return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// method to find the inproc caches and start a data collecor set for them.
        /// </summary>
        public void StartInprocCache()
        {
            int pid = 0;
            try
            {
                if (CacheServer.Instance != null)
                {
                    // First throws if the category is not registered, and the outer catch then
                    // ends this pass.
                    System.Diagnostics.PerformanceCounterCategory perfCatCache = System.Diagnostics.PerformanceCounterCategory.GetCategories().First(c => c.CategoryName == "NCache");
                    string[] instances = perfCatCache.GetInstanceNames();
                    IDictionaryEnumerator Enu = GetInprocInstances(instances).GetEnumerator();

                    while (Enu.MoveNext())
                    {
                        pid = GetInprocProcessID(Enu.Key as string);

                        try
                        {
                            if (CacheIsRunning(
                                Enu.Value.ToString().ToLower(),
                                GetInprocInstanceNameOrPort(Enu.Key.ToString().ToLower(), true)))
                            {
                                if (!_collectorSetsdict.ContainsKey(Enu.Key.ToString().ToLower()))
                                {
                                    // The lower-cased instance name is passed so CreateSet stores
                                    // the set under the same key checked just above.
                                    this.StartCollector(null, Enu.Value.ToString().ToLower(), pid, true, Enu.Key.ToString().ToLower(), false);
                                }
                            }
                            else
                            {
                                if (_collectorSetsdict.ContainsKey(Enu.Key.ToString().ToLower()))
                                {
                                    StopCollector(Enu.Value.ToString().ToLower(), true, Enu.Key.ToString().ToLower());
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (e is ThreadAbortException)
                {
                    // Manager service is being shutted down
                    // thus No need to further process
                    return;
                }
            }
        }

        /// <summary>
        /// Walks a snapshot of the keys, so an entry removed in the meantime yields null and is
        /// skipped. A set is stopped only when PerfmonEnable is on, the key names a cache the
        /// server reports as running, and the set is running. Failures for a set are logged.
        /// </summary>
        public void CheckOutProcCachesSets()
        {
            try
            {
                //Stop sets to avoid auto logging.
                if (_collectorSetsdict != null && _collectorSetsdict.Count > 0)
                {
                    var instances = _collectorSetsdict.Keys.ToList();
                    PlaLibrary.IDataCollectorSet collectorset = null;
                    foreach (string instance in instances)
                    {
                        _collectorSetsdict.TryGetValue(instance, out collectorset);
                        if (collectorset != null)
                        {
                            try
                            {
                                if (ServiceConfiguration.PerfmonEnable && CacheServer.Instance.IsRunning(instance) && collectorset.Status == PlaLibrary.DataCollectorSetStatus.plaRunning)
                                {
                                    collectorset.Stop(false);
                                }
                            }
                            catch (Exception ex)
                            {
                                AppUtil.LogEvent("Exception occured while stopping CollectorSet for '" + instance + "' " + ex.ToString(),
                                    System.Diagnostics.EventLogEntryType.Error);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reconciles the collector sets on the machine with the caches the server knows. Out-proc
        /// sets of running caches are restarted if stopped and then tracked, and those of caches
        /// that are not running are deleted. In-proc sets are matched to current counter instances,
        /// and tagged sets whose cache is not listed are deleted. Finally, every running out-proc
        /// cache that still has no tracked set gets one.
        /// </summary>
        public void GetRunningSets()
        {
            try
            {
                PlaLibrary.IDataCollectorSetCollection allcollectors = new DataCollectorSetCollectionClass();
                List<string> caches = null;
                try
                {
                    // Loads the existing sets from the local computer. If that fails, the method
                    // ends with nothing adopted.
                    allcollectors.GetDataCollectorSets(null, null);
                }
                catch (Exception)
                {
                    return;
                }

                // The enumerator is taken once, and the retry loop repeats only while the cache
                // list is empty, so the sets are walked at most once.
                var setenu = allcollectors.GetEnumerator();
                int count = 0;

                try
                {
                    // Count 0 through 3 allows four tries with 200 ms pauses, about 800 ms in all,
                    // before an empty cache list is accepted.
                    while (count <= 3)
                    {
                        if (CacheServer.Instance != null)
                        {
                            caches = CacheServer.Instance.GetCaches(false);
                        }
                        if (caches == null || caches.Count <= 0)
                        {
                            Thread.Sleep(200);
                            count += 1;
                            continue;
                        }
                        else if (caches != null)
                        {
                            while (setenu.MoveNext())
                            {
                                PlaLibrary.DataCollectorSet set = setenu.Current as PlaLibrary.DataCollectorSet;

                                foreach (string cache in caches)
                                {
                                    try
                                    {
                                        CacheInfo cacheInfo = CacheServer.Instance.GetCacheInfo(cache);
                                        cacheInfo.CacheProcessId = CacheServer.Instance.GetCacheProcessID(cache);

                                        // Sets are matched by their cache-name tag, compared with
                                        // exact case, and by the is-inproc tag that CreateSet
                                        // writes.
                                        if (set.GetValue("cache-name") == cache && set.GetValue("is-inproc") == "false")
                                        {
                                            if (CacheServer.Instance.IsRunning(cache))
                                            {
                                                // A running or stopped set is adopted: restarted if
                                                // stopped, added under the cache name, and its
                                                // display name listed, then the loop moves to the
                                                // next cache. A set in another state falls through
                                                // to StartCollector.
                                                if (set.Status == DataCollectorSetStatus.plaRunning || set.Status == DataCollectorSetStatus.plaStopped)
                                                {
                                                    lock (_lock)
                                                    {
                                                        if (set.Status == DataCollectorSetStatus.plaStopped)
                                                        {
                                                            set.start(false);
                                                        }

                                                        if (!_collectorSetsdict.ContainsKey(cache.ToLower()))
                                                        {
                                                            _collectorSetsdict.Add(cache, set);
                                                        }

                                                        if (!_collectorIntervalList.Contains(set.DisplayName))
                                                        {
                                                            _collectorIntervalList.Add(set.DisplayName);
                                                        }
                                                    }
                                                    continue;
                                                }

                                                bool isReplica = false;
                                                try
                                                {
                                                    if (set.GetValue("is_replica") == "true")
                                                        isReplica = true;
                                                    else
                                                        isReplica = false;
                                                }
                                                catch (Exception)
                                                {
                                                    isReplica = false;
                                                }

                                                StartCollector(set, cache, cacheInfo.CacheProcessId, false, null, isReplica);
                                            }
                                            else
                                            {
                                                // The cache is not running, so the set is stopped if
                                                // running and then deleted after a fixed 200 ms
                                                // pause, with no status polling.
                                                if (set.Status == DataCollectorSetStatus.plaRunning)
                                                {
                                                    set.Stop(false);
                                                    Thread.Sleep(200);
                                                }

                                                set.Delete();
                                            }
                                        }
                                        else if (set.GetValue("cache-name") == cache && set.GetValue("is-inproc") == "true")
                                        {
                                            // The set's instance-name tag is looked up among the
                                            // instances present now. A set whose instance no
                                            // longer appears is left untouched here.
                                            string[] instances = System.Diagnostics.PerformanceCounterCategory.GetCategories().First(c => c.CategoryName == "NCache").GetInstanceNames();
                                            int pid = 0;
                                            foreach (string instanceName in instances)
                                            {
                                                pid = GetInprocProcessID(instanceName);
                                                if (set.GetValue("instance-name") == instanceName)
                                                {
                                                    if (CacheIsRunning(cache, GetInprocInstanceNameOrPort(instanceName, true)))
                                                    {
                                                        if (set.Status == DataCollectorSetStatus.plaRunning || set.Status == DataCollectorSetStatus.plaStopped)
                                                        {
                                                            lock (_lock)
                                                            {
                                                                if (set.Status == DataCollectorSetStatus.plaStopped)
                                                                {
                                                                    set.start(false);
                                                                }

                                                                // In-proc sets are keyed by instance name, the same
                                                                // key StartInprocCache and StopCollector use.
                                                                if (!_collectorSetsdict.ContainsKey(instanceName))
                                                                {
                                                                    _collectorSetsdict.Add(instanceName, set);
                                                                }

                                                                if (!_collectorSetsdict.ContainsKey(set.DisplayName))
                                                                {
                                                                    _collectorIntervalList.Add(set.DisplayName);
                                                                }
                                                            }
                                                            continue;
                                                        }

                                                        this.StartCollector(set, cache, pid, true, instanceName, false);
                                                    }
                                                    else
                                                    {
                                                        if (set.Status == DataCollectorSetStatus.plaRunning)
                                                        {
                                                            set.Stop(false);
                                                            Thread.Sleep(200);
                                                        }

                                                        set.Delete();
                                                    }
                                                }
                                            }
                                        }
                                        else if (set.GetValue("ncache-cache") == "true" && !caches.Contains(set.GetValue("cache-name")))
                                        {
                                            if (set.Status == DataCollectorSetStatus.plaRunning)
                                            {
                                                set.Stop(false);
                                                Thread.Sleep(200);
                                            }

                                            set.Delete();
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            // Ends the retry loop once the sets have been walked.
                            break;
                        }
                    }
                }
                catch
                {
                }

                // Second pass over the caches: collectors are started for running out-proc caches
                // that have no key yet.
                if (caches != null && caches.Count > 0)
                {
                    foreach (string cache in caches)
                    {
                        if (CacheServer.Instance != null)
                        {
                            CacheInfo cacheInfo = CacheServer.Instance.GetCacheInfo(cache);

                            if (!cacheInfo.CacheProps.InProc && CacheServer.Instance.IsRunning(cache) && !_collectorSetsdict.ContainsKey(cache.ToLower()))
                            {
                                cacheInfo.CacheProcessId = CacheServer.Instance.GetCacheProcessID(cache.ToLower());
                                // Replica counters are requested only for clustered caches whose
                                // topology is partitioned-replicas-server.
                                StartCollector(null, cache, cacheInfo.CacheProcessId, false, null,
                                    cacheInfo.CacheProps.Cluster != null ? (cacheInfo.CacheProps.Cluster.Topology == "partitioned-replicas-server" ? true : false) : false);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (e is ThreadAbortException)
                {
                    // Manager service is being shutted down
                    // thus No need to further process
                    return;
                }
            }

        }

        /// <summary>
        /// Returns the CSV files of a tracked set's former and latest segments, joined and encoded
        /// as ASCII. Returns null if the set is unknown or an error occurs outside the
        /// latest-segment loop. Holding _lock keeps DeletePreviousDirectories from deleting a
        /// folder while it is being read.
        /// </summary>
        public byte[] GetPerfmonLogFiles(string cacheId)
        {
            lock (_lock)
            {
                string subDirectory = null;
                try
                {
                    if (_collectorSetsdict != null && _collectorSetsdict.Count > 0)
                    {
                        PlaLibrary.IDataCollectorSet collectorset = null;
                        if (_collectorSetsdict.ContainsKey(cacheId))
                        {
                            _collectorSetsdict.TryGetValue(cacheId, out collectorset);

                            string path = collectorset.RootPath;
                            // The newest segment folder's number; for example, folder "_00005"
                            // gives 5, and -1 means no folder was read.
                            int latestSubDir = GetlatestOrFormerSubDirectory(path, true);

                            // Zero padding is rebuilt from the number to form folder names. For
                            // example, 5 gives "_0000", so the folders read are "_00004" and
                            // "_00005", and 150 gives "_000" and "_000150".
                            if (latestSubDir < 100)
                                subDirectory = "_0000";
                            else if (latestSubDir > 100 && latestSubDir < 1000)
                                subDirectory = "_000";
                            else if (latestSubDir > 1000 && latestSubDir < 10000)
                                subDirectory = "_00";
                            else if (latestSubDir > 10000 && latestSubDir < 100000)
                                subDirectory = "_0";
                            else if (latestSubDir > 1000000)
                                subDirectory = "_";

                            String formerDir = Path.Combine(path, subDirectory + (latestSubDir - 1).ToString());
                            String latestDir = Path.Combine(path, subDirectory + latestSubDir.ToString());
                            DirectoryInfo latestFolder = new DirectoryInfo(formerDir);
                            var logFile = new StringBuilder();
                            bool isfFormer = latestFolder.Exists;
                            FileInfo[] files;

                            string tempPath = GetTempPathToCopyFiles(cacheId);

                            // Each file is copied into the temp folder, overwriting an earlier
                            // copy of the same name, and the copy is what gets read.
                            if (isfFormer)
                            {
                                files = latestFolder.GetFiles("*.csv");

                                //this list will have list of latest csv files.                            
                                foreach (var file in files)
                                {
                                    var filePath = Path.Combine(tempPath, file.Name);

                                    using (StreamReader reader = new StreamReader(file.CopyTo(filePath, true).OpenRead()))
                                    {
                                        while (!reader.EndOfStream)
                                        {
                                            logFile.AppendLine(reader.ReadLine());
                                        }
                                    }
                                }
                            }

                            latestFolder = new DirectoryInfo(latestDir);
                            // GetFiles throws if the latest folder is missing, and the outer catch
                            // then returns null.
                            files = latestFolder.GetFiles("*.csv");

                            try
                            {
                                //this list will have list of latest csv files.                            
                                foreach (var file in files)
                                {
                                    var filePath = Path.Combine(tempPath, file.Name);

                                    using (StreamReader reader = new StreamReader(file.CopyTo(filePath, true).OpenRead()))
                                    {
                                        // When the former segment was included, the first line of
                                        // each latest file, its CSV header, is dropped so the
                                        // output has one header.
                                        if (isfFormer)
                                            reader.ReadLine();

                                        while (!reader.EndOfStream)
                                        {
                                            logFile.AppendLine(reader.ReadLine());
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // An IOException while reading the latest segment returns what was
                                // gathered so far. Other exceptions fall through to the same
                                // return below.
                                if (e is System.IO.IOException)
                                {

                                    return System.Text.Encoding.ASCII.GetBytes(logFile.ToString());
                                }


                            }

                            return System.Text.Encoding.ASCII.GetBytes(logFile.ToString());
                        }
                    }
                }
                catch
                {
                    return null;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the per-cache folder under the user's temp path, creating it and its parent when
        /// absent. The cache id is used as the folder name exactly as given.
        /// </summary>
        private string GetTempPathToCopyFiles(string cacheName)
        {

            if (!Directory.Exists(Path.Combine(Path.GetTempPath(), "NCachePerformanceLogs")))
            {
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "NCachePerformanceLogs"));
            }

            var tempPath = Path.Combine(Path.GetTempPath(),"NCachePerformanceLogs", cacheName);

            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }

            return tempPath;
        }
        /// <summary>
        /// Interrupts the management thread, then stops and deletes every set on the machine tagged
        /// ncache-cache, including sets this object did not create. If listing the machine's sets
        /// fails, it falls back to the tracked sets. Both collections are null afterwards.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                PlaLibrary.IDataCollectorSet collectorset = null;
                if (_managementThread != null && _managementThread.IsAlive)
                {
                    _managementThread.Interrupt();
                }

                PlaLibrary.IDataCollectorSetCollection allcollectors = new DataCollectorSetCollectionClass();
                try
                {
                    allcollectors.GetDataCollectorSets(null, null);
                    string cacheid = null;
                    var setenu = allcollectors.GetEnumerator();
                    while (setenu.MoveNext())
                    {
                        try
                        {
                            collectorset = setenu.Current as PlaLibrary.DataCollectorSet;
                            if (collectorset.GetValue("ncache-cache") == "true")
                            {
                                cacheid = collectorset.GetValue("cache-name");
                                // A fixed 200 ms pause follows Stop; the status is not polled
                                // before Delete.
                                if (collectorset.Status == PlaLibrary.DataCollectorSetStatus.plaRunning)
                                {
                                    collectorset.Stop(false);
                                    Thread.Sleep(200);
                                }
                                collectorset.Delete();

                                // Removal uses the set's cache-name tag, so in-proc entries keyed
                                // by instance name stay until the dictionary is cleared below.
                                _collectorSetsdict.Remove(cacheid);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    // Fallback path: each tracked set's cache is checked, and in either outcome
                    // the set is stopped if running, deleted after 500 ms and untracked.
                    if (_collectorSetsdict != null && _collectorSetsdict.Count > 0)
                    {
                        var instances = _collectorSetsdict.Keys.ToList();
                        bool isCacheRunning = false;
                        foreach (string instance in instances)
                        {
                            _collectorSetsdict.TryGetValue(instance, out collectorset);
                            if (collectorset != null)
                            {
                                try
                                {
                                    if (ServiceConfiguration.PerfmonEnable)
                                    {
                                        if (collectorset.GetValue("is-inproc") == "true")
                                        {
                                            // In-proc sets are checked through the cache-name tag
                                            // and the port parsed from the instance key.
                                            isCacheRunning = CacheIsRunning(collectorset.GetValue("cache-name").ToString().ToLower(),
                                              GetInprocInstanceNameOrPort(instance.ToString().ToLower(), true));
                                        }
                                        else
                                        {
                                            isCacheRunning = CacheServer.Instance.IsRunning(instance);
                                        }
                                    }
                                    if (!isCacheRunning || !ServiceConfiguration.PerfmonEnable)
                                    {
                                        if (collectorset.Status == PlaLibrary.DataCollectorSetStatus.plaRunning)
                                        {
                                            collectorset.Stop(false);
                                        }
                                        Thread.Sleep(500);
                                        collectorset.Delete();
                                        _collectorSetsdict.Remove(instance);
                                    }
                                    else if (isCacheRunning)
                                    {
                                        if (collectorset.Status == PlaLibrary.DataCollectorSetStatus.plaRunning)
                                        {
                                            collectorset.Stop(false);
                                        }

                                        Thread.Sleep(500);
                                        collectorset.Delete();
                                        _collectorSetsdict.Remove(instance);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppUtil.LogEvent("Exception occured while stopping CollectorSet for '" + instance + "' " + ex.ToString(),
                                        System.Diagnostics.EventLogEntryType.Error);
                                }
                            }
                        }
                    }
                }


                // Later calls on this object find both collections null.
                _collectorSetsdict = null;
                _collectorIntervalList = null;
            }
        }

        /// <summary>
        /// Prunes one set's segment folders within a tree: under Inproc and Outproc when those
        /// exist, and, when client is true, directly under the tree. cacheId receives a display
        /// name from DeleteLogs, which is the set's folder name.
        /// </summary>
        public void SaveLatestDirectories(string directory, string cacheId, bool client)
        {
            string manipulatedDirectory = Path.Combine(_path, directory);
            string dirPath = null;

            try
            {
                if (Directory.Exists(manipulatedDirectory))
                {
                    if (Directory.Exists(Path.Combine(manipulatedDirectory, "Inproc")))
                    {
                        dirPath = Path.Combine(manipulatedDirectory, "Inproc");
                        dirPath = Path.Combine(dirPath, cacheId);
                        if (Directory.Exists(dirPath))
                        {
                            DeletePreviousDirectories(GetlatestOrFormerSubDirectory(dirPath, true), dirPath);
                        }
                    }
                    if (Directory.Exists(Path.Combine(manipulatedDirectory, "Outproc")))
                    {
                        dirPath = Path.Combine(manipulatedDirectory, "Outproc");
                        dirPath = Path.Combine(dirPath, cacheId);
                        if (Directory.Exists(dirPath))
                        {
                            DeletePreviousDirectories(GetlatestOrFormerSubDirectory(dirPath, true), dirPath);
                        }
                    }
                    if (client)
                    {
                        dirPath = Path.Combine(manipulatedDirectory, cacheId);
                        if (Directory.Exists(dirPath))
                        {
                            DeletePreviousDirectories(GetlatestOrFormerSubDirectory(dirPath, true), dirPath);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the folders for serial n and n-1 and deletes others one at a time until fewer than
        /// four remain; with PerfmonArchive on, a folder's CSV files move to the archive first. For
        /// example, serial 7 with _00004 through _00007 deletes _00004 or _00005, whichever is
        /// listed first, then returns with three folders. Fewer than three folders means nothing is
        /// touched.
        /// </summary>
        public void DeletePreviousDirectories(int serialNumber, string path)
        {
            try
            {
                string prefix = path;
                string postFix = "_0000";

                string previousPath = Path.Combine(prefix, postFix + ((serialNumber - 1).ToString()));
                string currentPath = Path.Combine(path, "_0000" + serialNumber.ToString());

                //List of directories
                string[] directories = Directory.GetDirectories(path);

                //Keep latest two directories
                if (directories.Count() < 3)
                    return;

                //for archieving. will contain list of directories
                string[] logDirectories = null;

                for (int i = 0; i < directories.Count(); i++)
                {
                    // Directory.GetDirectories returns full paths, so the kept folders are
                    // compared as full paths built from path.
                    if (directories[i] != previousPath && directories[i] != currentPath)
                    {
                        lock (_lock)
                        {
                            //if archieving is enabled then do
                            if (ServiceConfiguration.PerfmonArchive)
                            {
                                //Get all the files from directory
                                foreach (string file in Directory.GetFiles(directories[i], "*.csv"))
                                {
                                    //Get the last part of the path to get the name of the file
                                    string[] filePath = file.Split('\\');

                                    //Get the timestamp from the name of the file to make the name unique
                                    string timeStamp = (GetFileName((filePath[filePath.Count() - 1].Split('-'))[0], true)) + ".csv";

                                    //combine the name of the file with the path.
                                    File.Move(file, Path.Combine(_archive, timeStamp));
                                }
                            }

                            Directory.Delete(directories[i], true);

                            //get the new dierectories now.
                            logDirectories = Directory.GetDirectories(path);

                            // Re-listing after each deletion stops pruning as soon as fewer than
                            // four folders are left.
                            if (logDirectories != null && logDirectories.Count() < 4)
                                return;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Picks the most recently written subfolder and parses the digits after its last
        /// underscore, so "_00012" gives 12. A missing folder, no subfolders, a non-numeric suffix
        /// or a value beyond Int16 range each throw and return -1.
        /// </summary>
        public int GetlatestOrFormerSubDirectory(string path, bool latest)
        {
            try
            {
                System.IO.DirectoryInfo directory = new System.IO.DirectoryInfo(path);

                var theFolder = directory.GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).First();

                if (theFolder != null && theFolder.Name != null)
                {
                    string[] fileNames = theFolder.Name.Split('_');
                    return Convert.ToInt16(fileNames[fileNames.Count() - 1]);
                }
                else
                {
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        public bool CacheIsRunning(string cacheName, string port)
        {
            return false;
        }

        /// <summary>
        /// Compares the text before the first hyphen of the set name with the cache name,
        /// case-sensitively, so set "orders-x" matches "orders". A null set name throws and returns
        /// false.
        /// </summary>
        public bool IsCacheSet(string setName, string cacheName)
        {
            try
            {
                if ((setName.Split('-'))[0] == cacheName)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps each instance name of the form process-pid:port to its process part, so
        /// "web-42:8250" maps to "web". Names without a hyphen, or whose text between the first and
        /// second hyphen has no colon, are skipped. A null array, or a repeated name that makes
        /// Hashtable.Add throw, returns null.
        /// </summary>
        public Hashtable GetInprocInstances(string[] instances)
        {
            Hashtable logableInstances = new Hashtable();

            try
            {
                if (instances.Count() > 0)
                {
                    foreach (string instance in instances)
                    {
                        string[] array = instance.Split('-');
                        if (array.Length >= 2)
                        {
                            string processName = array[0].Trim();
                            string[] seconds = array[1].Trim().Split(':');
                            if (seconds.Length > 1)
                            {
                                logableInstances.Add(instance, processName);
                            }
                        }

                    }
                }
                return logableInstances;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Matches the FileSystemEventHandler signature so it can be attached to a file watcher;
        /// any exception is discarded.
        /// </summary>
        private void ManageHotApplicable(object sender, System.IO.FileSystemEventArgs e)
        {
            try
            {
                ManageHotApplicable();
            }
            catch { }
        }

        /// <summary>
        /// manage hot applicable changes.
        /// </summary>
        public void ManageHotApplicable()
        {
            List<string> caches = null;
            int count = 0;

            try
            {
                while (count <= 3)
                {
                    if (CacheServer.Instance != null)
                    {
                        caches = CacheServer.Instance.GetCaches(false);
                    }

                    if (caches == null || caches.Count <= 0)
                    {
                        Thread.Sleep(200);
                        count += 1;
                        continue;
                    }
                    else if (caches != null)
                    {
                        if (!ServiceConfiguration.PerfmonEnable)
                        {
                            if (_collectorSetsdict.Count > 0)
                            {
                                // The keys are snapshotted because entries are removed while
                                // looping.
                                var lsKeys = _collectorSetsdict.Keys.ToList();
                                PlaLibrary.IDataCollectorSet collectorset = null;
                                foreach (var key in lsKeys)
                                {
                                    _collectorSetsdict.TryGetValue(key, out collectorset);
                                    if (collectorset != null)
                                    {
                                        lock (_lock)
                                        {
                                            if (collectorset.Status == PlaLibrary.DataCollectorSetStatus.plaRunning)
                                            {
                                                collectorset.Stop(false);
                                                Thread.Sleep(200);
                                            }

                                            collectorset.Delete();

                                            // The comparer ignores case, so the lower-cased key
                                            // finds the same entry.
                                            if (_collectorSetsdict.ContainsKey(key.ToLower()))
                                            {
                                                _collectorSetsdict.Remove(key.ToLower());
                                            }

                                            // Display names built by CreateSet are already lower
                                            // case apart from digits and hyphens, so the
                                            // lower-cased lookup in this case-sensitive list still
                                            // matches them.
                                            if (_collectorIntervalList.Contains(collectorset.DisplayName.ToLower()))
                                            {
                                                _collectorIntervalList.Remove(collectorset.DisplayName.ToLower());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (string cache in caches)
                            {
                                if (CacheServer.Instance != null)
                                {
                                    CacheInfo cacheInfo = CacheServer.Instance.GetCacheInfo(cache);

                                    // StartCollector restarts a tracked set that is not running,
                                    // or creates a set when none is tracked, so repeated calls do
                                    // not duplicate sets for the same key.
                                    if (!cacheInfo.CacheProps.InProc && CacheServer.Instance.IsRunning(cache))
                                    {
                                        cacheInfo.CacheProcessId = CacheServer.Instance.GetCacheProcessID(cache.ToLower());
                                        StartCollector(null, cache, cacheInfo.CacheProcessId, false, null,
                                            cacheInfo.CacheProps.Cluster != null ? (cacheInfo.CacheProps.Cluster.Topology == "partitioned-replicas-server" ? true : false):false);
                                    }
                                }
                            }
                        }
                        break;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
