using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Runtime.CacheLoader;
using ClientConfig = Alachisoft.NCache.Management.ClientConfiguration.Dom.ClientConfiguration;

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

        /// <summary>Whether the cache's data does not fit in size (MB), as the web manager's hot apply reads it; a cache that does not run here holds none.</summary>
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

        /// <summary>Writes the cache's configuration as given, with or without the bridge it names; false when it could not be written.</summary>
        bool ConfigureBridgeToCache(Config.NewDom.CacheServerConfig config, byte[] userId, byte[] password, bool attach = false, bool hotApply = false);

        Config.Dom.BridgeConfig GetBridgeInfo(string cacheId);

        bool StopCacheForMaintenance(string cacheId, System.TimeSpan timeout, bool isGracefulShutdown, byte[] userId, byte[] password);

        bool ExitMaintenanceMode(string cacheId, byte[] userId, byte[] password);

        Common.Maintenance.MaintenanceInfo GetMaintenanceInfo(string cacheId);

        void SaveModuleMap(string path, string indexName, byte[] content);

        /// <summary>The highest port a cache of the node's <c>config.ncconf</c> is given; 0 when none is.</summary>
        int GetMaxPort();

        PersistenceConnectionTest TestPersistenceProviderConnection(PersistenceProviderTestConnection testConnection, bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters);

        PersistenceConnectionTest CreatePersistenceProvider(bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters);

        void TestNodeConnectionWithPersisenceProvider(string storeName, PersistenceProviderType persistenceProviderType, string connectionString, string cacheName);

        /// <summary>Releases the cache's hold on its persistence store; false when the store had none.</summary>
        bool RemovePersistenceOwnershipInfo(Config.NewDom.CacheDataPersistence dataPersistence, string cacheName);

        /// <summary>Reloads the dataset of the running cache now; a ManagementException when the cache has no refresher here.</summary>
        string InvokeDataset(string dataset, RefreshPreference refreshPreference, string cacheName, byte[] userId, byte[] password);

        /// <summary>Whether the user may manage the node by its security configuration.</summary>
        bool VerifyOSUser(string nodeIp, byte[] userId, byte[] password);

        /// <summary>Writes the node's security configuration (<c>security.ncconf</c>).</summary>
        void UpdateSecurity(SecurityConfig securityConfig, byte[] userId, byte[] password, bool writeToService, bool isServer, bool disableAutoStart);

        /// <summary>Writes the node's OpenTelemetry settings (<c>otel.ncconf</c>).</summary>
        void SaveOpenTelemetryConfiguration(OpenTelemetryConfig config, byte[] userId, byte[] password);

        /// <summary>Applies the OpenTelemetry settings to the running caches: each restarts with them.</summary>
        void ExecuteOpenTelemetryCollector(byte[] userId, byte[] password);

        OpenTelemetryConfig GetOpenTelemetryConfiguration(byte[] userId, byte[] password);

        /// <summary>Writes the folder of the performance counter logs into the service's configuration.</summary>
        void SavePerfmonLogFilePath(string path);

        /// <summary>How the node is installed (server, developer or client), as its folders tell.</summary>
        InstallationTypeProvider GetInstallationTypeProvider();

        /// <summary>The node's key-encryption key, encrypted with the caller's public key; a ManagementException when the node keeps none.</summary>
        string GetKEK(byte[] encryptedUserName, byte[] encryptedPassword, string publicKey);

        /// <summary>The node's content-encryption key, encrypted with the caller's public key; a ManagementException when the node keeps none.</summary>
        string GetCEK(byte[] encryptedUserName, byte[] encryptedPassword, string publicKey);

        /// <summary>Whether the playground is installed with the node.</summary>
        bool IsPlayGroundInstalled();

        /// <summary>The node's client settings (<c>client.ncconf</c>), its caches mapped by lower-case name; null when the node has none.</summary>
        ClientConfig GetClientConfiguration(string cacheId);

        /// <summary>Writes the client settings as given (from the map where it is set) into <c>client.ncconf</c>.</summary>
        void UpdateClientConfiguration(string cacheId, ClientConfig configuration, Common.PostActionManagement.PostActionContext postActionContext = null);

        /// <summary>Gives the cache's entry in <c>client.ncconf</c> these servers, adding the entry when there is none.</summary>
        void UpdateClientServersList(string cacheId, ClientConfiguration.Dom.CacheServerList serversPriorityList, string serverRuntimeContext, Common.PostActionManagement.PostActionContext postActionContext = null);

        /// <summary>Takes the cache's entry out of <c>client.ncconf</c>.</summary>
        void RemoveCacheFromClientConfig(string cacheId);

        /// <summary>Whether the members of the running cache move buckets among them now; a ManagementException when it does not run here.</summary>
        bool IsUnderStateTransfer(string cacheId);

        /// <summary>Spreads the running cache's items evenly over its members; a ManagementException when it does not run here.</summary>
        void BalanceDataloadOnCache(string cacheId);

        /// <summary>The cache's configuration on this node without the server at the address, and the servers left that must register it.</summary>
        NewCacheRegisterationInfo GetNewUpdatedCacheConfiguration(string cacheId, string partId, string removedNode);
    }
}
