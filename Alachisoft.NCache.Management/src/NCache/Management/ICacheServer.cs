using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Management.Management;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// What the tools ask of a node's cache service over its management port. A call that fails
    /// on the node comes back as the exception it failed with when it is one of the runtime's
    /// (ManagementException, ...), otherwise as a ManagementException.
    /// </summary>
    public partial interface ICacheServer : IDisposable
    {
        /// <summary>The names of the caches running on the node.</summary>
        ArrayList GetRunningCaches(string userId, string password);

        /// <summary>Asks to be told when this connection to the node drops (a caller's connection keeps it; the node itself has none to drop).</summary>
        void ChannelDisconnected(IChannelDisconnected channelDisconnected);

        /// <summary>Every cache the node has registered, by name, with its configuration.</summary>
        Hashtable GetCacheProps(byte[] userId, byte[] password);

        /// <summary>The cache's registered configuration; null when the node has none.</summary>
        CacheServerConfig GetCacheConfiguration(string cacheId);

        /// <summary>The cache's registered configuration as <c>config.ncconf</c> holds it; null when the node has none.</summary>
        Config.NewDom.CacheServerConfig GetNewConfiguration(string cacheId);

        bool IsCacheRegistered(string cacheId);

        bool IsRunning(string cacheId);

        /// <summary>Starts the registered cache on the node; a running one is left as it is.</summary>
        void StartCache(string cacheId, string serverName, byte[] userId, byte[] password, PostActionContext postActionContext);

        /// <summary>Stops the cache on the node. A local cache stops at once, whatever the two flags say.</summary>
        void StopCache(string cacheId, byte[] userId, byte[] password, bool isGracefulShutdown, bool isNodeSpecific, PostActionContext postActionContext = null);

        /// <summary>
        /// Writes the cache's configuration to the node's <c>config.ncconf</c>; false when the
        /// cache is registered there and overwrite is false. With hotApply, a running cache is
        /// restarted with the new configuration.
        /// </summary>
        bool RegisterCache(string cacheId, Config.NewDom.CacheServerConfig config, string partId = "", bool overwrite = true, byte[] userId = null, byte[] password = null, bool hotApply = false);

        /// <summary>The bytes of a file of the node's configuration folder; null when there is none.</summary>
        byte[] GetConfigurationFileContent(string fileName);

        /// <summary>Writes a file of the node's configuration folder.</summary>
        void SaveConfigurationFileContent(string fileName, byte[] content);

        /// <summary>The address the node binds its cluster and management channels to.</summary>
        string GetBindIP();

        /// <summary>As <see cref="StartCache(string, string, byte[], byte[], PostActionContext)"/>; the licence stays the node's own.</summary>
        void StartCache(string cacheId, string serverName, byte[] userId, byte[] password, bool twoPhaseInitialization, ServerLicenseInfo licenseInfo, string registerAs, PostActionContext postActionContext = null);

        /// <summary>
        /// As the shorter overload; the cache's RESP listener entry in <c>resp.ncconf</c> takes the
        /// attributes of respServerConfig (as <see cref="GetRespServerConfig"/> gives them), and with
        /// enableResp is turned on at respPort.
        /// </summary>
        bool RegisterCache(string cacheId, Config.NewDom.CacheServerConfig config, string partId, bool overwrite, byte[] userId, byte[] password, bool hotApply, ServerLicenseInfo licenseInfo, string registerAs, PostActionContext postActionContext = null, bool enableResp = false, int respPort = 0, Hashtable respServerConfig = null);

        /// <summary>The attributes of the cache's RESP listener entry in <c>resp.ncconf</c>; null when it has none.</summary>
        Hashtable GetRespServerConfig(string cacheId);

        /// <summary>Stops the cache when it runs and removes it from <c>config.ncconf</c>; false when it is not registered.</summary>
        bool UnregisterCache(string cacheId, string partId, byte[] userId, byte[] password, bool isGracefulShutdown, bool removeServerOnly, bool removePersistedData, PostActionContext postActionContext = null);

        /// <summary>Whether the node has the cache in <c>config.ncconf</c>, as a local or a clustered cache.</summary>
        CacheStatusOnServerContainer IsClusteredCache(string cacheId);

        /// <summary>Writes the files of the cache's providers to its folder of the node's deploy folder.</summary>
        void CopyAssemblies(string cacheId, Dictionary<string, byte[]> files);

        /// <summary>The files of the cache's folder of the node's deploy folder, by name.</summary>
        Dictionary<string, byte[]> GetAssemblies(string cacheId);

        /// <summary>Every cache of <c>config.ncconf</c>, with its topology.</summary>
        ConfiguredCacheInfo[] GetAllConfiguredCaches();

        /// <summary>The caches of <c>config.ncconf</c> of that topology (local, or any clustered one), by name.</summary>
        Dictionary<string, Config.NewDom.CacheServerConfig> GetConfigurationOfAllCaches(CacheTopology cacheTopology);

        /// <summary>The running cache's statistics.</summary>
        CacheStatistics GetStatistics(string cacheId);

        /// <summary>Removes every item of the running cache.</summary>
        void ClearCache(string cacheId, byte[] userId, byte[] password);

        /// <summary>The process the cache runs in; 0 when it does not run here.</summary>
        int GetCacheProcessID(string cacheId);

        /// <summary>The process of this installation's service of that name (NCacheSvc, NCBridgeSvc, NCExecutionSvc); 0 when it does not run.</summary>
        int GetServiceProcessID(string serviceName);

        /// <summary>Restarts the node's bridge service to apply a changed TLS configuration; says so when it does not run here.</summary>
        string RestartBridgeService(byte[] userId, byte[] password);

        /// <summary>Restarts the node's execution service to apply a changed TLS configuration; says so when it does not run here.</summary>
        string RestartExecutionService(byte[] userId, byte[] password);

        /// <summary>Whether the user may manage the node, by the node's security configuration; anyone when its security is off.</summary>
        bool Authorize(byte[] userId, byte[] password);

        /// <summary>The node's security configuration (<c>security.ncconf</c>); security off when it has none.</summary>
        SecurityConfig GetSecurityMap();

        /// <summary>Reads the service's settings anew.</summary>
        void ReloadSrvcConfig();

        string GetHostName();

        OSInfo GetOSPlatform();

        /// <summary>The node's network interfaces: each IPv4 address with its interface's name.</summary>
        Hashtable DetectNICs();

        /// <summary>Whether nothing listens on the port of this node.</summary>
        bool IsPortAvailable(int port, string cacheName);

        bool IsJavaHomeSet();

        /// <summary>The full names of the files in the folder of the node's log folder; its root when path is empty.</summary>
        string[] GetFullFileNamesFromPath(string path);

        /// <summary>The full names of the folders in the folder of the node's log folder; its root when path is empty.</summary>
        string[] GetDirectoryNamesFromPath(string path);

        /// <summary>The bytes of a file of the node's log folder.</summary>
        byte[] ReadFileContentToByteArray(string path);

        /// <summary>The node's licence registration as its store holds it now.</summary>
        ServerLicenseInfo GetServerLicenseInfo(bool getLatestInfo);

        /// <summary>The node's licence registration as the service last read it.</summary>
        ServerLicenseInfo GetCachedServerLicenseInfo();

        /// <summary>The node's TLS settings.</summary>
        TLSInfo GetTLSConfig(byte[] encryptedUserName, byte[] encryptedPassword);

        /// <summary>Turns TLS on or off on the node (<c>tls.ncconf</c>); the certificate's password comes encrypted.</summary>
        void ApplyTLSConfiguration(bool enable, bool isMutualTls, string leafCertificatePath, byte[] leafCertificatePassword, byte[] encryptedUserName, byte[] encryptedPassword, string protocolVersion);

        /// <summary>Whether the node is a developer's or a client's installation.</summary>
        bool IsDevOrClientInstallation();

        /// <summary>Activates the node's licence through the licence activation program; its answer comes back.</summary>
        string ActivateNCache(string key, string authCode, bool reactivation, bool manualActivation, string environment, int clients, string registrationAs, string licenseDuration = "standard", bool recurring = false);

        /// <summary>Registers the node for evaluation through the licence activation program; its answer comes back.</summary>
        string RegisterNCacheEvaluation(string key, string registeredTo, string email, string registrationAs, string expiryDate);
    }
}
