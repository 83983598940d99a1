/*
 * Two contracts that a monitoring client calls on a server. IMonitorServer answers for the cache
 * bound at Initialize. IWebStatistics reads raw performance counters by category, instance and
 * counter name; its listing methods take the same category and instance that GetPerfmonValue
 * takes.
 */
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring.APILogging;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// What a cache server tells the monitor about one cache (bound by <see cref="Initialize"/>):
    /// its servers and clients, statistics, counters, events and API logs.
    /// </summary>
    public interface IMonitorServer
    {
        /// <summary>
        /// Binds the cache that the other members answer for. StartAPILogging, StopAPILogging,
        /// GetAPILogData and GetCounterValue still take a cacheId of their own.
        /// </summary>
        void Initialize(string cacheId);
        Hashtable GetSnmpPorts();
        ConfiguredCacheInfo[] GetAllConfiguredCaches();
        ConfiguredCacheInfo GetCacheConfigurationInfo();
        CacheNodeStatistics[] GetCacheStatistics();
        double? GetPercentageCPUUsage();
        void RegisterEventViewerEvents(string[] sources);
        void UnRegisterEventViewerEvents();
        EventViewerEvent[] GetLatestEvents();
        string GetClusterNIC();
        string GetSocketServerNIC();
        string GetNICForIP(string ip);
        Node[] GetCacheServers();
        Node[] GetUpdatedCacheServers();
        ServerNode[] GetRunningCacheServers();
        ServerNode[] GetUpdatedRunningCacheServers();
        ClientNode[] GetCacheClients();
        ClientNode[] GetUpdatedCacheClients();
        ClientProcessStats[] GetClientProcessStats();
        /// <summary>
        /// Starting, stopping and reading API log data each take a cache id and a monitor id. A
        /// monitor passes the same pair to all three calls.
        /// </summary>
        void StartAPILogging(string cacheId, string monitorId, string version);
        void StopAPILogging(string cacheId, string monitorId);
        List<APIRuntimeLogItem> GetAPILogData(string cacheId, string monitorId);
        Dictionary<string, TopicStats> GetTopicStats();
        double GetCounterValue(string counterName, string category, string cacheId, bool replica);
        bool GetCountersInfo();
    }

    /// <summary>
    /// Performance counters of a server read by category, instance and name.
    /// </summary>
    public partial interface IWebStatistics
    {
        Dictionary<string, string> GetPerfmonCategoryNames();
        string[] GetPerfmonInstanceNames(string categoryName);
        string[] GetPerfmonCounterNames(string categoryName, string instanceName);
        double GetPerfmonValue(string counterName, string category, string instance, string processInstance, bool replica);
    }
}
