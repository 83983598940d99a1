using System.Collections.Generic;
using Alachisoft.NCache.Common.Monitoring;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls the web manager's back end makes of a node.</summary>
    public partial interface ICacheServer
    {
        /// <summary>The config id and the config and deployment versions of the cache as <c>config.ncconf</c> holds it; an empty one when the node has no such cache.</summary>
        ConfigurationVersion GetConfigurationVersion(string cacheId);

        /// <summary>The cache's config id; null when the node has no such cache.</summary>
        string GetConfigurationId(string cacheId);

        /// <summary>The addresses the node binds its cluster and client channels to, by <c>CacheServer.Channel</c>.</summary>
        BindedIpMap BindedIp();

        /// <summary>Writes the bind address into the service's configuration; it takes effect when the service restarts.</summary>
        void BindToIP(BindedIpMap bindToIp);

        /// <summary>Starts writing a full memory dump of the process into the node's log folder; with waitForCompletion, returns once it is written.</summary>
        MemoryDumpMetainfo TakeMemoryDump(int processId, string cacheName, bool waitForCompletion);

        /// <summary>Whether the dump process has ended.</summary>
        bool isDumpCompleted(int dumpProcessId);

        /// <summary>The performance counter categories the node publishes, name to help text.</summary>
        Dictionary<string, string> GetPerfmonCategoryNames();

        string[] GetPerfmonInstanceNames(string categoryName);

        string[] GetPerfmonCounterNames(string categoryName, string instanceName);

        /// <summary>The values of the counters.</summary>
        List<PerfmonCounterDetails> GetPerfmonValues(List<PerfmonCounterDetails> counters, string cacheName);

        /// <summary>Whether the cache's data fits in size (MB); a cache that does not run here holds none.</summary>
        bool CanApplyHotConfiguration(string cacheId, long size);

        /// <summary>Writes the service's administrator credentials (they come encrypted) into its configuration.</summary>
        void WriteCredentialsToServiceConfig(byte[] userName, byte[] password);

        /// <summary>Whether the node can hold a search index at the path: an existing index's folder must exist, a new index's must hold nothing yet; a ManagementException says why not.</summary>
        bool ValidateDirectory(string path, bool isLocalExisting);

        /// <summary>Whether the cache is under cluster maintenance; a cache of this node runs without a cluster, so never.</summary>
        bool IsMaintenanceMode(string cacheId);

        /// <summary>The RESP ports, from the default one up, that no cache of the node is given and nothing listens on.</summary>
        int[] GetAvailableRespPorts();

        /// <summary>Stops the client caches connected to the cache; the node tracks none, so there are none to stop.</summary>
        void StopConnectedClientCaches(string cacheId, byte[] userId, byte[] password);

        /// <summary>The client caches connected to the cache; the node tracks none, so the list is empty.</summary>
        List<ClientCacheNode> GetConnectedClientCaches(string cacheId);

        /// <summary>The cache's performance counter logs; null when the node keeps none.</summary>
        byte[] GetPerfmonLogFiles(string cacheId);

        /// <summary>Starts putting load on the running cache for executionTime seconds; returns at once.</summary>
        void StartStressTest(byte[] userId, byte[] password, string cacheId, int executionTime);
    }
}
