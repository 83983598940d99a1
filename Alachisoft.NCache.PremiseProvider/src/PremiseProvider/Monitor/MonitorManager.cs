/*
 * Keeps per-node monitoring counters for one cache and writes API-logging entries to a file for a
 * limited time. GetServerStats and GetClientStats refresh both the server and client sides from
 * the MonitorHandler only after the update interval has elapsed; otherwise they return the
 * existing dictionaries. A refresh clears one side and then routes each GraphEntry into the
 * MonitorStatistics for its node IP. Entries named api-logging also go to LogData. LogData creates
 * a file logger on first use and writes rows until its time window ends. It then flushes the logs,
 * stops API logging on the handler and discards the logger.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Alachisoft.NCache.Common.Logger;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCMonitor.Components;

namespace Alachisoft.NCache.PremiseProvider.Monitor
{
    /// <summary>
    /// Provides monitoring statistics of a cache and controls API logging.
    /// </summary>
    public class MonitorManager
    {
        /// <summary>
        /// Used as the cache name when LogData initializes the file logger.
        /// </summary>
        internal string CacheName;

        /// <summary>
        /// Created by LogData on the first api-logging entry, and set back to null when the logging
        /// window ends.
        /// </summary>
        internal NCacheLogger _fileLogger;

        /// <summary>
        /// Holds all the cache performance counters.
        /// </summary>
        internal MonitorStatisticsContainer _monitorStatistics;

        /// <summary>
        /// Holds time of last statistics update.
        /// </summary>
        internal DateTime _lastStatisticsUpdate;

        /// <summary>
        /// Holds maximum API logging duration in minutes. Default value 30.
        /// </summary>
        internal int _monitorAPILoggingMaxDuration;

        /// <summary>
        /// Holds monitors update interval in seconds.
        /// </summary>
        internal int _monitorUpdateInterval;

        /// <summary>
        /// Deadline of the current file-logging window, set to the time the window opens plus
        /// _monitorAPILoggingMaxDuration minutes.
        /// </summary>
        internal DateTime _fileLoggingDuration;

        /// <summary>
        /// True while a logging window is open. LogData clears it when the deadline passes, so a
        /// later entry opens a new window.
        /// </summary>
        internal bool fileLoggingRunning = false;

        internal MonitorHandler _monitorHandler = null;  

        internal Microsoft.Extensions.Logging.ILogger _logger;

        /// <summary>
        /// Stamps _lastStatisticsUpdate with the current time. As a result, any stats request
        /// within monitorUpdateInterval seconds of construction returns empty dictionaries without
        /// querying the handler.
        /// </summary>
        public MonitorManager(string cacheName, string[] cacheNodes, Microsoft.Extensions.Logging.ILogger logger, int monitorUpdateInterval = 1, bool fileLoggingEnabled = false, string filePath = "", int monitorAPILoggingMaxDuration = 30, bool nodeNameEnabled = false)
        {
            CacheName = cacheName;
            _monitorStatistics = new MonitorStatisticsContainer();
            _monitorHandler = new MonitorHandler(cacheName, cacheNodes, logger);
            _lastStatisticsUpdate = System.DateTime.Now;
            _monitorUpdateInterval = monitorUpdateInterval;
            FileLoggingEnabled = fileLoggingEnabled;
            FilePath = filePath;
            _logger = logger;
            _monitorAPILoggingMaxDuration = monitorAPILoggingMaxDuration;
            NodeNameEnabled = nodeNameEnabled;
        }

        public string FilePath { get; set; }

        public bool FileLoggingEnabled { get; set; }

        public bool NodeNameEnabled { get; set; }

        public bool RegisterCounter(string counterId)
        {
            return _monitorHandler.InitializeScreen(counterId);
        }

        public void RegisterEventSources(List<string> sources)
        {
            _monitorHandler.RegisterEventSources(sources);
        }

        /// <summary>
        /// type is expected to be server or client. Any other value still fetches entries and
        /// passes api-logging entries to LogData, but clears and stores nothing.
        /// </summary>
        private void _getStats(string type)
        {
            try
            {
                List<GraphEntry> entries = _monitorHandler.GetStats(type);
                switch (type)
                {
                    case "server":
                        // The side is cleared before it is rebuilt, so nodes that reported nothing
                        // this round disappear. A dictionary already returned to a caller is
                        // changed in place.
                        _monitorStatistics.ServerStatistics.Clear();
                        break;
                    case "client":
                        _monitorStatistics.ClientStatistics.Clear();
                        break;
                }

                foreach (GraphEntry graphEntry in entries)
                {
                    try
                    {
                        // Runs before the switch. An exception escaping LogData therefore also
                        // skips storing this entry.
                        if (graphEntry.CounterName == "api-logging")
                        {
                            LogData((List<object>)graphEntry.Values);
                        }
                        switch (type)
                        {
                            case "server":
                                // GetNode adds an entry for a new IP and returns the IP as the
                                // key. Values must be a List<object>, or the cast throws.
                                _monitorStatistics.ServerStatistics[_monitorStatistics.GetNode(graphEntry.NodeIp, MonitorStatisticsContainer.StatisticsType.Server)].SetStats(graphEntry.CounterName, (List<object>)graphEntry.Values, _monitorUpdateInterval);
                                break;
                            case "client":
                                _monitorStatistics.ClientStatistics[_monitorStatistics.GetNode(graphEntry.NodeIp, MonitorStatisticsContainer.StatisticsType.Client)].SetStats(graphEntry.CounterName, (List<object>)graphEntry.Values, _monitorUpdateInterval);
                                break;
                        }
                    }                   
                    catch (Exception ex)
                    {
                        // A failure on one entry is logged at information level and skipped, so
                        // the remaining entries are still stored.
                        _logger.LogInformation(ex.ToString());
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from GetStats itself are logged and rethrown to GetTimelyUpdatedStats.
                _logger.LogError(" Error occured during fatching stats:" + ex?.ToString());
                throw;
            }
        }

        /// <summary>
        /// Gets latest statistics from monitoring core if update interval has already elapsed.
        /// </summary> 
        public void GetTimelyUpdatedStats()
        {
            TimeSpan timeDifference = System.DateTime.Now - _lastStatisticsUpdate;
            // A negative difference, where the clock moved back, also forces a refresh. With an
            // interval of 5, a call 3 seconds after the last update returns stored data, while a
            // call 5 seconds after refreshes.
            if (timeDifference.TotalSeconds < 0 || timeDifference.TotalSeconds >= _monitorUpdateInterval)
            {
                // Server stats are fetched before client stats. The timestamp moves only after
                // both succeed, so after a failure the next call retries.
                _getStats("server");
                _getStats("client");
                _lastStatisticsUpdate = DateTime.Now;
            }
        }

        private void LogData(List<object> stats)
        {
            // While FileLoggingEnabled is false, entries are ignored and no window opens.
            if (!FileLoggingEnabled)
                return;
            if (_fileLogger == null)
            {
                _fileLogger = new NCacheLogger();
                // FilePath is read only here, so changing it later affects only the next logger
                // that gets created.
                _fileLogger.InitializeAPILogging(LoggerNames.PerfmonLogs, CacheName, FilePath);
            }
            if (!fileLoggingRunning)
            {
                fileLoggingRunning = true;
                // With the default of 30, entries arriving more than 30 minutes after the window
                // opened end the logging.
                _fileLoggingDuration = System.DateTime.Now.AddMinutes(_monitorAPILoggingMaxDuration);
            }
            if (System.DateTime.Now < _fileLoggingDuration)
            {
                // Each element must be a Dictionary<string, object>; otherwise the foreach cast
                // throws out of LogData.
                foreach(Dictionary<string,object> data in stats)
                {
                    try
                    {
                        // A missing key or a non-string value throws here and skips only that row.
                        // Null values are written as empty strings.
                        _fileLogger.APIlInfo((string)data["TimeStamp"] ?? string.Empty,(string)data["ServerNode"] ?? string.Empty,(string)data["ClientNode"] ?? string.Empty,(string)data["ClientID"] ?? string.Empty,(string)data["ExecutionTime"] ?? string.Empty,(string)data["Method"] ?? string.Empty,(string)data["Parameters"] ?? string.Empty,(string)data["Exception"] ?? string.Empty);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    
                }
            }
            else
            {
                // The entry that reaches this branch is not logged. After the logger is dropped, a
                // later api-logging entry starts a fresh logger and window if logging is still
                // enabled.
                fileLoggingRunning = false;
                _fileLogger.FlushAPILogs();
                ChangeAPILoggingStatus(false);
                _fileLogger = null;
            }
        }

        /// <summary>
        /// Returns the live dictionary, which later refreshes clear and refill in place.
        /// </summary>
        public Dictionary<string,MonitorStatistics> GetServerStats()
        {
            GetTimelyUpdatedStats();
            return _monitorStatistics.ServerStatistics;
        }

        public Dictionary<string, MonitorStatistics> GetClientStats()
        {
            GetTimelyUpdatedStats();
            return _monitorStatistics.ClientStatistics;
        }

        public void Stop()
        {
            _monitorHandler.Stop();
        }

        /// <summary>
        /// Always returns true; exceptions from the handler propagate to the caller.
        /// </summary>
        public bool ChangeAPILoggingStatus(bool status)
        {
            if (status)
            {
                _monitorHandler.StartAPILogging();
            }
            else
            {
                _monitorHandler.StopAPILogging();
            }
            return true;
        }
    }
}
