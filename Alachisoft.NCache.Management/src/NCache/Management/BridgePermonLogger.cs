/*
 * Creates, starts, stops and deletes Windows Performance Logs and Alerts data collector sets
 * through the PlaLibrary interop types. The sets sample the "NCache Bridge" counter category for a
 * bridge and for each of its caches, and write CSV files under the install directory's
 * log-files/PerfmonLogs tree. CreateSet and CreateSetforBridgeCaches store each set in a
 * dictionary keyed by lowercased id and add its display name to a list. A background thread reads
 * that list every ten seconds and prunes older numbered subdirectories, optionally moving their
 * CSV files to an Archive folder. GetPerfmonLogFiles joins the CSV text of the two newest
 * subdirectories into ASCII bytes. GetRunningSets and Dispose stop and delete machine-wide sets
 * tagged "ncache-bridge" = "true".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using PlaLibrary;
using System.Diagnostics;
using System.Threading;
using Alachisoft.NCache.Common;
using System.Text;
using Alachisoft.NCache.Common.Util;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// Holds every collector set it created in one dictionary and one list, which Dispose sets to
    /// null, so members that read them afterwards fall into their null checks or catch blocks.
    /// </summary>
    public class BridgePermonLogger
    {
        /// <summary>
        /// CreateSet and CreateSetforBridgeCaches add keys as lowercased bridge ids and lowercased
        /// cache names. StartCollector, StopCollector and GetPerfmonLogFiles look keys up exactly
        /// as passed, so a lookup finds a set only when the caller passes the lowercased form.
        /// </summary>
        private Dictionary<string, IDataCollectorSet> _collectorSetsdict;
        /// <summary>
        /// Assigned once by ManagementThreadTasks. The null check there means later calls start no
        /// second cleanup thread.
        /// </summary>
        private Thread _managementThread;
        private Thread _getRunningSetsThread;
        public String _path;
        /// <summary>
        /// Loop flag for ManagementTasks. It is set only in the constructor, so the loop ends when
        /// Dispose interrupts the thread during a Sleep.
        /// </summary>
        private bool _managementTask;
        private String _archive;
        /// <summary>
        /// Holds each set's DisplayName, which is also the name of the folder under Bridge or
        /// Bridge\Caches that holds that set's numbered subdirectories. DeleteLogs walks this list.
        /// </summary>
        IList<string> _collectorIntervalList = new List<string>();
        /// <summary>
        /// Used both to find the counter category and as the category part of each counter path.
        /// </summary>
        public String category = "NCache Bridge";
        /// <summary>
        /// Guards additions to the dictionary and the list, and each directory deletion pass.
        /// Dispose holds it for its whole run.
        /// </summary>
        private Object _lock = new Object();
        IBridgeServer _bridgeServer;

        /// <summary>
        /// Fields start null, so both null checks pass on each construction. A failure while
        /// creating directories is logged and leaves later paths unset, but the cleanup flag is
        /// still raised.
        /// </summary>
        public BridgePermonLogger(IBridgeServer server)
        {
            try
            {
                if (_collectorSetsdict == null)
                {
                    _collectorSetsdict = new Dictionary<string, IDataCollectorSet>();
                }
                if (server != null)
                {
                    _bridgeServer = server;
                }

                if (_path == null)
                {
                    try
                    {
                        // With install directory D, _path becomes D/log-files/PerfmonLogs. Bridge
                        // and Bridge/Caches are created beneath it next, because CreateSet and
                        // CreateSetforBridgeCaches root their sets there.
                        _path = Path.Combine(AppUtil.InstallDir, "log-files" + Path.DirectorySeparatorChar + "PerfmonLogs");
                        if (!Directory.Exists(_path))
                        {
                            Directory.CreateDirectory(_path);
                        }
                        if (!Directory.Exists(Path.Combine(_path, "Bridge")))
                        {
                            Directory.CreateDirectory(Path.Combine(_path, "Bridge"));
                        }
                        if (!Directory.Exists(Path.Combine(_path, "Bridge" + Path.DirectorySeparatorChar + "Caches")))
                        {
                            Directory.CreateDirectory(Path.Combine(_path, "Bridge" + Path.DirectorySeparatorChar + "Caches"));
                        }
                        // The archive folder sits beside the Bridge folder.
                        // DeletePreviousDirectories moves CSV files here when
                        // ServiceConfiguration.PerfmonArchive is set.
                        _archive = Path.Combine(AppUtil.InstallDir, "log-files" + Path.DirectorySeparatorChar + "PerfmonLogs" + Path.DirectorySeparatorChar + "Archive");
                        if (!Directory.Exists(_archive))
                        {
                            Directory.CreateDirectory(_archive);
                        }

                    }
                    catch (Exception e)
                    {
#pragma warning disable CA1416 // Validate platform compatibility
                        AppUtil.LogEvent("Error while creating directory:  " + e.ToString(), EventLogEntryType.Error);
#pragma warning restore CA1416 // Validate platform compatibility
                    }
                    // Set even when directory creation failed, so ManagementTasks loops
                    // regardless.
                    _managementTask = true;
                }
            }
            catch (Exception exc)
            {
                AppUtil.LogEvent("Exception caught while initializing dic: " + exc.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The incoming set argument is never read; it is overwritten by the dictionary lookup.
        /// Known bridges have their stopped sets restarted, and unknown bridges get new sets
        /// through CreateSet. That call catches its own errors, so that path always returns true.
        /// </summary>
        internal bool StartCollector(IDataCollectorSet set, string bridgeID, List<string> caches)
        {
            try
            {
                if (_collectorSetsdict.ContainsKey(bridgeID))
                {
                    _collectorSetsdict.TryGetValue(bridgeID, out set);
                    if (set != null)
                    {
                        if (set.Status != DataCollectorSetStatus.plaRunning)
                        {
                            // Only sets that are not running are started, so repeated calls leave
                            // running sets untouched.
                            set.start(false);
                        }
                    }
                    if (caches != null && caches.Count > 0)
                    {
                        foreach (string cacheId in caches)
                        {
                            // A cache with no key leaves set null through TryGetValue and is
                            // skipped.
                            _collectorSetsdict.TryGetValue(cacheId, out set);
                            if (set != null)
                            {
                                if (set.Status != DataCollectorSetStatus.plaRunning)
                                {
                                    set.start(false);
                                }
                            }
                        }
                    }
                }
                else
                {
                    CreateSet(bridgeID, caches);
                }
            }
            catch (Exception e)
            {
                AppUtil.LogEvent("Exception occured while starting Collector set for '" + bridgeID + "' " + e.ToString(), EventLogEntryType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a set for a cache only when the lowercased bridge key already exists. The try
        /// wraps the whole loop, so one failure stops the remaining caches. A cache name already in
        /// the dictionary makes Add throw after its set was committed and started, and that also
        /// ends the loop.
        /// </summary>
        internal void CreateSetforBridgeCaches(string bridgeID, List<string> caches)
        {
            try
            {
                foreach (var item in caches)
                {
                    if (_collectorSetsdict.ContainsKey(bridgeID.ToLower()))
                    {
                        IDataCollectorSet set = new DataCollectorSetClass();
                        String rootPath;
                        rootPath = Path.Combine(_path, "Bridge" + Path.DirectorySeparatorChar + "Caches");
                        string[] strCounters;

                        strCounters = GetCounterList(item);

                        // The "ncache-bridge" = "true" tag is what GetRunningSets and Dispose look
                        // for when deleting sets.
                        set.SetValue("bridge-name", bridgeID.ToLower());
                        set.SetValue("cache-name", item);
                        set.SetValue("ncache-bridge", "true");
                        // For bridge "B1" and cache "C1" this gives "b1-c1-" followed by the
                        // current year, month, day, hour, minute and second, unpadded and joined
                        // by hyphens. It becomes both the display name and the set's folder name.
                        string _fileName = GetFileName(bridgeID.ToLower() + "-" + item.ToLower(), true);

                        // The serial number starts at 32. With plaSerialNumber the set writes each
                        // run into a subdirectory whose name ends in that number, which
                        // GetlatestOrFormerSubDirectory parses back.
                        set.SerialNumber = 32;
                        set.SubdirectoryFormatPattern = "yyyyMMdd\\-NNNNNN";
                        set.SubdirectoryFormat = AutoPathFormat.plaSerialNumber;
                        // Segmenting with ServiceConfiguration.PerfmonInterval as the maximum
                        // duration rolls output over periodically, producing the numbered
                        // subdirectories that pruning and GetPerfmonLogFiles work on.
                        set.Segment = true;
                        set.SegmentMaxDuration = (uint)ServiceConfiguration.PerfmonInterval;
                        set.DisplayName = _fileName;

                        // This later assignment replaces the pattern set above before Commit.
                        set.SubdirectoryFormatPattern = "yyyy\\-MM";
                        // Gives PerfmonLogs/Bridge/Caches/<display name>, the folder DeleteLogs
                        // looks up by display name.
                        set.RootPath = rootPath + Path.DirectorySeparatorChar + _fileName;

                        set.DataCollectors.Add(GetCollector(set, item.ToLower(), strCounters));

                        // The set is committed under its display name and started before it is
                        // recorded, so a failure here leaves the dictionary and list unchanged.
                        set.Commit(_fileName, null, CommitMode.plaCreateNew);
                        set.start(false);
                        lock (_lock)
                        {
                            _collectorSetsdict.Add(item.ToLower(), set);
                            _collectorIntervalList.Add(set.DisplayName);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                AppUtil.LogEvent("Exception occured while starting Collector set for '" + bridgeID + "' " + exc.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Does nothing when the lowercased bridge key already exists. Otherwise it builds the
        /// bridge set the same way as the cache sets, rooted under PerfmonLogs/Bridge.
        /// </summary>
        internal void CreateSet(string bridgeID, List<String> caches)
        {
            try
            {
                if (!_collectorSetsdict.ContainsKey(bridgeID.ToLower()))
                {
                    IDataCollectorSet set = new DataCollectorSetClass();
                    String rootPath;
                    rootPath = Path.Combine(_path, "Bridge");
                    string[] strCounters;

                    // Counters come from the bridge's own instance in the category. An empty array
                    // results when that instance is not present.
                    strCounters = GetCounterList(bridgeID);

                    set.SetValue("bridge-name", bridgeID.ToLower());
                    string _fileName = GetFileName(bridgeID.ToLower(), true);

                    set.SerialNumber = 32;
                    set.SubdirectoryFormatPattern = "yyyyMMdd\\-NNNNNN";
                    set.SubdirectoryFormat = AutoPathFormat.plaSerialNumber;
                    set.Segment = true;
                    set.SegmentMaxDuration = (uint)ServiceConfiguration.PerfmonInterval;
                    set.DisplayName = _fileName;

                    set.SubdirectoryFormatPattern = "yyyy\\-MM";
                    set.RootPath = rootPath + Path.DirectorySeparatorChar + _fileName;

                    set.DataCollectors.Add(GetCollector(set, bridgeID.ToLower(), strCounters));

                    set.SetValue("ncache-bridge", "true");

                    set.Commit(_fileName, null, CommitMode.plaCreateNew);
                    set.start(false);

                    lock (_lock)
                    {
                        _collectorSetsdict.Add(bridgeID.ToLower(), set);
                        _collectorIntervalList.Add(set.DisplayName);
                    }

                    // This must come after the Add above, because CreateSetforBridgeCaches skips
                    // all caches while the bridge key is absent.
                    if (caches != null && caches.Count > 0)
                    {
                        //Start Collector for bridges' caches
                        CreateSetforBridgeCaches(bridgeID.ToLower(), caches);
                    }
                }
            }
            catch (Exception exc)
            {
                AppUtil.LogEvent("Exception occured while starting Collector set for '" + bridgeID + "' " + exc.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Builds a CSV performance counter collector that samples every 5 seconds and overwrites
        /// its log. Its file name comes from GetFileName with displayName false, so it carries the
        /// machine name and PerfmonInterval. Any failure returns null.
        /// </summary>
        internal IPerformanceCounterDataCollector GetCollector(IDataCollectorSet set, string bridgeId, string[] counters)
        {
            try
            {
                IPerformanceCounterDataCollector collector = (IPerformanceCounterDataCollector)set.DataCollectors.CreateDataCollector(DataCollectorType.plaPerformanceCounter);
                collector.FileName = GetFileName(bridgeId, false);
                collector.LogFileFormat = FileFormat.plaCommaSeparated;
                collector.SampleInterval = 5;
                collector.LogOverwrite = true;
                collector.PerformanceCounters = counters;
                return collector;

            }
            catch (Exception e)
            {
                return null;
            }
        }

        //Counters
        private string[] GetCounterList(string bridgeID)
        {
            // Wraps GetCountersfromCategory so the result is never null. A missing category or
            // instance yields an empty array.
            List<string> counters = new List<string>();
            string[] pmomCounters = null;
            pmomCounters = GetCountersfromCategory(category, bridgeID);
            if (pmomCounters != null)
            {
                counters.AddRange(pmomCounters);
            }
            return counters.ToArray();
        }

        /// <summary>
        /// First throws when no category has this name; the catch turns that into null. The
        /// instance is matched in lowercase and must exist at call time, or null is returned.
        /// </summary>
        private string[] GetCountersfromCategory(string category, string bridgeId)
        {
            try
            {

                PerformanceCounter[] performanceCounter = null;
                PerformanceCounterCategory performanceCategory = PerformanceCounterCategory.GetCategories().First(c => c.CategoryName == category);
                var instances = performanceCategory.GetInstanceNames();
                string instanceName = bridgeId.ToLower();
                if (instances.Contains(instanceName))
                {
                    performanceCounter = performanceCategory.GetCounters(instanceName);
                }
                string[] permonCategoryWithInstance = null;
                if (performanceCounter != null)
                {
                    permonCategoryWithInstance = new string[performanceCounter.Count()];
                    for (int i = 0; i < performanceCounter.Count(); i++)
                    {
                        // For category "NCache Bridge", instance "b1" and counter X this produces
                        // \NCache Bridge(b1)\X, the path form the collector expects.
                        permonCategoryWithInstance[i] = "\\" + category + "(" + instanceName + ")" + "\\" + performanceCounter[i].CounterName;
                    }
                }
                return permonCategoryWithInstance;

            }
            catch (Exception e)
            {
                return null;
            }
        }

        //Stop Collector
        internal void StopBridgeCollector(string bridgeId, List<string> caches)
        {
            // Stops the bridge set and then each cache set. The boolean results from StopCollector
            // are not checked, so a missing key or a logged stop failure does not stop the loop.
            try
            {
                if (bridgeId != null)
                {
                    StopCollector(bridgeId);
                }

                if (caches != null && caches.Count > 0)
                {
                    foreach (string cacheId in caches)
                    {
                        StopCollector(cacheId);
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        //Stop Collector
        private bool StopCollector(string bridgeId)
        {
            // Returns true when the key exists, even if the set was already stopped. It returns
            // false for an empty id, a missing key, or a Stop that throws, which is logged. The
            // key is not lowercased here.
            if (string.IsNullOrEmpty(bridgeId))
            {
                return false;
            }
            string key = bridgeId;
            if (_collectorSetsdict.ContainsKey(key))
            {
                IDataCollectorSet set;

                try
                {
                    _collectorSetsdict.TryGetValue(key, out set);
                    if (set != null)
                    {
                        if (set.Status == DataCollectorSetStatus.plaRunning)
                        {
                            set.Stop(false);
                        }
                    }

                    return true;
                }
                catch (Exception e)
                {
                    AppUtil.LogEvent("Exception occured while stopping collector set for '" + key + "' " + e.ToString(), EventLogEntryType.Error);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        //Returns same filename to merge the logs
        internal string GetFileName(string bridgeID, bool displayName)
        {
            // A null id returns null. Because every part comes from DateTime.Now, names made in
            // different seconds differ.
            if (bridgeID != null)
            {
                if (displayName)
                {
                    //For sub directory name
                    return bridgeID + "-" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "-" + DateTime.Now.Hour + "-" + DateTime.Now.Minute + "-" + DateTime.Now.Second;
                }
                else
                {
                    //For Log file Name
                    return bridgeID + "-" + Environment.MachineName + "-" + ServiceConfiguration.PerfmonInterval + "-"+ DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + "-" + DateTime.Now.Hour + "-" + DateTime.Now.Minute + "-" + DateTime.Now.Second;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the cleanup loop once as a background thread, so it does not keep the process
        /// alive on exit.
        /// </summary>
        internal void ManagementThreadTasks()
        {
            try
            {
                if (_managementThread == null)
                {
                    _managementThread = new Thread(new ThreadStart(ManagementTasks));
                    _managementThread.IsBackground = true;
                    _managementThread.Name = "ManagementThread";
                    _managementThread.Start();
                }
            }
            catch (Exception exc)
            {
                if (exc is ThreadAbortException)
                    return;
            }
        }

        /// <summary>
        /// Starts GetRunningSets once on a background thread to clear tagged sets left on the
        /// machine from earlier runs.
        /// </summary>
        internal void ManagerServiceRestart()
        {
            try
            {
                if (_getRunningSetsThread == null)
                {
                    _getRunningSetsThread = new Thread(new ThreadStart(GetRunningSets));
                    _getRunningSetsThread.IsBackground = true;
                    _getRunningSetsThread.Name = "GetRunningSets";
                    _getRunningSetsThread.Start();
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// Waits ten seconds before the first pass and ten seconds between passes. Dispose's
        /// Interrupt raises ThreadInterruptedException in a Sleep, and the empty catch then ends
        /// the thread.
        /// </summary>
        internal void ManagementTasks()
        {
            Thread.Sleep(10000);
            try
            {
                while (_managementTask)
                {
                    DeleteLogs();
                    Thread.Sleep(10000);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each display name is tried under both Bridge and Bridge\Caches. Only the folder that
        /// exists is pruned, because SaveLatestDirectories checks existence first. After Dispose
        /// the list is null and the check skips the pass.
        /// </summary>
        internal void DeleteLogs()
        {
            try
            {
                if (_collectorIntervalList != null && _collectorIntervalList.Count > 0)
                {
                    foreach (string interval in _collectorIntervalList)
                    {
                        //Server includes bridge
                        SaveLatestDirectories("Bridge", interval, false);
                        //Server includes caches
                        SaveLatestDirectories("Bridge\\Caches", interval, false);
                    }
                }
            }
            catch (Exception exc)
            {
                if (exc is ThreadAbortException)
                    return;
            }
        }

        /// <summary>
        /// The bridgeID parameter receives a display name from DeleteLogs. The path checked is
        /// _path/directory/that name, and errors are swallowed.
        /// </summary>
        internal void SaveLatestDirectories(string directory, string bridgeID, bool client)
        {
            string folderPath = Path.Combine(_path, directory);
            string path = null;

            try
            {
                if (Directory.Exists(folderPath))
                {
                    path = Path.Combine(folderPath, bridgeID);
                    if (Directory.Exists(path))
                    {
                        DeletePreviousDirectories(GetlatestOrFormerSubDirectory(path, true), path);
                    }
                }
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Keeps the folders named "_0000" plus the latest serial and "_0000" plus the one before
        /// it. Nothing happens with fewer than three subdirectories. Example: latest 35 and folders
        /// _000033, _000034, _000035: only _000033 is deleted, two remain, and the method returns.
        /// </summary>
        internal void DeletePreviousDirectories(int serialNumber, string path)
        {
            try
            {
                string folderpathdigit = path;
                string digit = "_0000";
                string latestDir = Path.Combine(folderpathdigit, digit + (serialNumber - 1));
                string formerandLatestDirectory = Path.Combine(path, "_0000" + serialNumber);
                string[] subDirectories = Directory.GetDirectories(path);
                string[] newsubdirectories = null;

                // Directory counts below three mean at most the latest two exist, so nothing is
                // pruned.
                if (subDirectories.Count() < 3)
                    return;

                for (int directory = 0; directory < subDirectories.Count(); directory++)
                {
                    if (subDirectories[directory] != latestDir && subDirectories[directory] != formerandLatestDirectory)
                    {
                        lock (_lock)
                        {
                            if (ServiceConfiguration.PerfmonArchive)
                            {
                                // Each CSV is renamed to its first hyphen-separated token plus the
                                // current timestamp. A file "b1-HOST-..." becomes "b1-" plus
                                // timestamp plus ".csv" in Archive. Two files moved in the same
                                // second get the same name, File.Move throws, and the outer catch
                                // ends the pass.
                                var filesInDirectory = Directory.GetFiles(subDirectories[directory], "*.csv");
                                foreach (string p in filesInDirectory)
                                {
                                    var splittedString = p.Split('\\');
                                    var dateTime = splittedString[splittedString.Count() - 1].Split('-');
                                    var modifiedString = GetFileName(dateTime[0], true) + ".csv";
                                    File.Move(p, Path.Combine(_archive, modifiedString));
                                }
                            }
                            Directory.Delete(subDirectories[directory], true);
                            // The listing is re-read after each delete, so the pass stops as soon
                            // as only two folders remain.
                            newsubdirectories = Directory.GetDirectories(path);

                            if (newsubdirectories != null && newsubdirectories.Count() < 3)
                                return;
                        }
                    }
                }
            }
            catch (Exception e) { }
        }

        /// <summary>
        /// Picks the subdirectory with the newest LastWriteTimeUtc and parses the text after its
        /// last underscore. Example: "_000035" gives 35. No subdirectories, non-numeric text, or a
        /// value above Int16 range all return -1. The latest flag is not read.
        /// </summary>
        internal int GetlatestOrFormerSubDirectory(string path, bool latest)
        {
            try
            {
                DirectoryInfo latestFile = new DirectoryInfo(path).GetDirectories().OrderByDescending(d => d.LastWriteTimeUtc).First();

                if (latestFile != null)
                {
                    if (latestFile.Name != null)
                    {
                        string[] name = latestFile.Name.Split('_');
                        return Convert.ToInt16(name[name.Count() - 1]);
                    }
                }
                return -1;
            }
            catch (Exception e)
            {
                return -1;
            }
        }

        internal void GetRunningSets()
        {
            try
            {
                // The collection is filled with null server and namespace arguments. A failure is
                // logged and the method returns without deleting anything.
                DataCollectorSetCollection _dataCollectorSetCollection = new DataCollectorSetCollectionClass();
                try
                {
                    _dataCollectorSetCollection.GetDataCollectorSets(null, null);
                }
                catch (Exception e)
                {
                    AppUtil.LogEvent("exception", EventLogEntryType.Error);
                    return;
                }

                System.Collections.IEnumerator _enumerator = _dataCollectorSetCollection.GetEnumerator();
                try
                {
                    while (_enumerator.MoveNext())
                    {
                        // A non-matching item makes this null, and GetValue then throws into the
                        // per-item catch, so one bad set does not end the scan.
                        DataCollectorSet _dataCollectorSet = _enumerator.Current as DataCollectorSet;
                        try
                        {
                            string _value = _dataCollectorSet.GetValue("ncache-bridge");
                            if (_value == "true")
                            {
                                // A running set is stopped and given 200 ms before Delete. The
                                // dictionary is not touched here.
                                if (_dataCollectorSet.Status == DataCollectorSetStatus.plaRunning)
                                {
                                    _dataCollectorSet.Stop(false);
                                    Thread.Sleep(200);
                                }
                                _dataCollectorSet.Delete();
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
            catch (Exception exc)
            {
                if (exc is ThreadAbortException)
                    return;
            }
        }

        /// <summary>
        /// Looks the id up as passed and finds the latest serial in the set's RootPath. It returns
        /// all lines of each CSV in the previous subdirectory, then each CSV in the latest one
        /// without its first line. It returns null when the dictionary is null or empty, the key is
        /// missing, or the previous folder cannot be read.
        /// </summary>
        internal byte[] GetPerfmonLogFiles(string bridgeID)
        {
            string digit = null;
            try
            {
                if (_collectorSetsdict != null)
                {
                    if (_collectorSetsdict.Count > 0)
                    {
                        IDataCollectorSet set = null;
                        if (_collectorSetsdict.ContainsKey(bridgeID))
                        {
                            _collectorSetsdict.TryGetValue(bridgeID, out set);
                            string path = set.RootPath;
                            int serialNumber = GetlatestOrFormerSubDirectory(path, true);
                            // Example: serial 35 gives folders _000035 and _000034. For exactly
                            // 100, 1000 or 10000, or anything from 100000 through 1000000, no
                            // branch matches, digit stays null, and the folder name is the bare
                            // number. A serial of -1 names folders that do not exist, and the
                            // outer catch returns null.
                            if (serialNumber < 100)
                            {
                                digit = "_0000";
                            }
                            else if (serialNumber > 100 && serialNumber < 1000)
                            {
                                digit = "_000";
                            }
                            else if (serialNumber > 1000 && serialNumber < 10000)
                            {
                                digit = "_00";
                            }
                            else if (serialNumber > 10000 && serialNumber < 100000)
                            {
                                digit = "_0";
                            }
                            else if (serialNumber > 1000000)
                            {
                                digit = "_";
                            }
                            string formerDir = Path.Combine(path, digit + (serialNumber - 1));
                            string latestDir = Path.Combine(path, digit + serialNumber);
                            StringBuilder sb;
                            var formerDirectory = new DirectoryInfo(formerDir);
                            sb = new StringBuilder();
                            var csvFiles = formerDirectory.GetFiles("*.csv");
                            foreach (var file in csvFiles)
                            {
                                using (StreamReader fileContent = new StreamReader(file.OpenRead()))
                                {
                                    while (!fileContent.EndOfStream)
                                    {
                                        sb.AppendLine(fileContent.ReadLine());
                                    }
                                }
                            }
                            var latestDirectory = new DirectoryInfo(latestDir);
                            csvFiles = latestDirectory.GetFiles("*.csv");
                            try
                            {
                                foreach (var file in csvFiles)
                                {
                                    using (StreamReader fileContent = new StreamReader(file.OpenRead()))
                                    {
                                        // Only the latest folder's files skip their first line.
                                        // The previous folder's files are copied whole.
                                        fileContent.ReadLine();
                                        while (!fileContent.EndOfStream)
                                        {
                                            sb.AppendLine(fileContent.ReadLine());
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception in this loop, IOException or not, reaches a return
                                // of the text read so far, so the caller may get partial data.
                                if (ex is IOException)
                                {
                                    // ASCII encoding turns any non-ASCII character into '?'.
                                    return Encoding.ASCII.GetBytes(sb.ToString());
                                }
                            }
                            return Encoding.ASCII.GetBytes(sb.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Runs entirely under the lock. Interrupt only wakes the cleanup thread at its next Sleep
        /// or wait, so a DeleteLogs pass in progress finishes first.
        /// </summary>
        internal void Dispose()
        {
            lock (_lock)
            {
                if (_managementThread != null)
                {
                    if (_managementThread.IsAlive)
                    {
                        _managementThread.Interrupt();
                    }
                }

                IDataCollectorSet set = null;
                // Scans every set on the machine and deletes each tagged "ncache-bridge" = "true",
                // including sets this instance did not create. The dictionary fallback below runs
                // only when filling or enumerating the collection throws.
                DataCollectorSetCollection _dataCollectorSetCollection = new DataCollectorSetCollectionClass();
                try
                {
                    _dataCollectorSetCollection.GetDataCollectorSets(null, null);
                    System.Collections.IEnumerator _enumerator = _dataCollectorSetCollection.GetEnumerator();
                    while (_enumerator.MoveNext())
                    {
                        try
                        {
                            set = _enumerator.Current as DataCollectorSet;

                            string _value = set.GetValue("ncache-bridge");

                            if (_value == "true")
                            {
                                string res = set.GetValue("bridge-name");
                                if (set.Status == DataCollectorSetStatus.plaRunning)
                                {
                                    set.Stop(false);
                                    Thread.Sleep(200);
                                }
                                set.Delete();
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception)
                {
                    if (_collectorSetsdict != null && _collectorSetsdict.Count > 0)
                    {
                        // Iterates a copy of the keys so that Remove inside the loop does not
                        // break enumeration. A 500 ms pause comes before each Delete.
                        foreach (string interval in _collectorSetsdict.Keys.ToList())
                        {
                            _collectorSetsdict.TryGetValue(interval, out set);
                            if (set != null)
                            {
                                try
                                {
                                    if (set.Status == DataCollectorSetStatus.plaRunning)
                                    {
                                        set.Stop(false);
                                    }
                                    Thread.Sleep(500);
                                    set.Delete();
                                    _collectorSetsdict.Remove(interval);
                                }
                                catch (Exception e)
                                {
                                    AppUtil.LogEvent("Exception occured while stopping CollectorSet for '" + interval + "' " + e.ToString(), EventLogEntryType.Error);
                                }

                            }
                        }
                    }
                }

                // Both collections become null even when some deletions failed. DeleteLogs and
                // GetPerfmonLogFiles check for null, while the create and start methods throw into
                // their catch blocks.
                _collectorSetsdict = null;
                _collectorIntervalList = null;
            }
        }
    }
}
