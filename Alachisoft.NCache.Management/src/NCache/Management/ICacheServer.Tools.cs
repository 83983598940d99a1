using System.Collections.Generic;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Management.Management;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls only the PowerShell cmdlets make.</summary>
    public partial interface ICacheServer
    {
        /// <summary>The address the node's cluster channel binds to.</summary>
        string GetClusterIP();

        /// <summary>Whether the node's security (security.ncconf) is enabled.</summary>
        bool IsSecurityEnabled();

        /// <summary>Writes the setting into the service's configuration file; true when it takes effect without a restart.</summary>
        bool ApplyServiceConfig(string key, string value, byte[] userId, byte[] password);

        /// <summary>As <see cref="GetNewConfiguration(string)"/>, for the caller with these credentials.</summary>
        Config.NewDom.CacheServerConfig GetNewConfiguration(string cacheId, byte[] userId, byte[] password);

        /// <summary>Writes the assembly into the cache's deploy folder, where its providers are loaded from.</summary>
        void CopyAssemblies(string cacheId, string assemblyFileName, byte[] buffer);

        /// <summary>As the shorter overload; assemblies of every type go to the same folder.</summary>
        void CopyAssemblies(string cacheId, string assemblyFileName, byte[] buffer, string assemblyType);

        /// <summary>Keeps the address by which the node is reached from outside its network in the service's configuration file (NCacheServer.PublicIP).</summary>
        void SetPublicIPConfiguration(string publicIP, byte[] userId, byte[] password);

        /// <summary>Maps the internal end point ("ip:port,port...") onto the external one (ports paired by position) in the node's server-endpoints.ncconf; the mappings of other end points are kept.</summary>
        void UpdateServerMappingConfig(string internalEndPoints, string externalEndPoints);

        /// <summary>Turns the node's TLS off (tls.ncconf).</summary>
        void UnRegisterTLS(byte[] encryptedUserName, byte[] encryptedPassword);

        /// <summary>Sends the node's heartbeat to the licensing service now; its reply comes back.</summary>
        HeartbeatResponse SendForcedHeartbeat();

        /// <summary>The files of the node's log folder; only the cache's when a cache name is given.</summary>
        FileMetaInfo[] GetCacheLogList(string cacheName);

        /// <summary>The text of each named log file (all of them when none is named), or "ERROR: " and why it could not be read.</summary>
        IDictionary<string, string> GetCacheLogs(IList<string> fileNames);

        /// <summary>The memory dumps in the node's dump folder (log-files/dumps).</summary>
        FileMetaInfo[] GetMemoryDumpList();

        /// <summary>Deletes the named dump from the dump folder; false when there is no such file.</summary>
        bool RemoveMemoryDump(string fileName);

        /// <summary>Deactivates the node's licence through the licence activation program; its answer comes back.</summary>
        string DeactivateNCache(string key, bool manualDeactivation);

        /// <summary>The client machines connected to the node's client port, each with its count of client processes; only the one of that address when given.</summary>
        ClientLicense[] LoadClientLicensingInformation(string ipAddress);

        /// <summary>The members (cluster addresses) of the running clustered cache; none for a local cache or one not running here.</summary>
        System.Collections.ArrayList GetActiveNodes(string cacheId);

        /// <summary>Holds back the running cache's writes to its persistence store; they wait in its queue.</summary>
        void PausePersistence(string cacheId);

        /// <summary>Lets the running cache's held-back writes go to its persistence store again.</summary>
        void ResumePersistence(string cacheId);

        /// <summary>As the shorter overload, with the activation program's /local switch and the install type named for its environment.</summary>
        string ActivateNCache(string key, string authCode, bool reactivation, bool manualActivation, string environment, int clients, string registrationAs, string licenseDuration, bool recurring, bool local, string installTypeAsEnv);

        /// <summary>As the shorter overload, with an offline code, a stored install code and the install type named for its environment; the evaluation has no local mode, so <paramref name="local"/> is not read.</summary>
        string RegisterNCacheEvaluation(string key, string offlineCode, string installType, string registerAs, string installCode, bool local, string installTypeAsEnv);

        /// <summary>The configuration of every cache registered on the node (config.ncconf).</summary>
        Config.NewDom.CacheServerConfig[] GetCacheServerConfiguration(byte[] userId, byte[] password);

        /// <summary>The files of each named cache's deploy folder, by cache name.</summary>
        Dictionary<string, Dictionary<string, byte[]>> GetAssembliesForAllCaches(List<string> cacheNames);

        /// <summary>As <see cref="GetSecurityMap()"/>, for the caller with these credentials.</summary>
        Common.SecurityConfig GetSecurityMap(byte[] userId, byte[] password);

        /// <summary>The settings of the service's configuration file (bin/service); null when there is none.</summary>
        Common.Config.NCacheServiceConfig GetNCacheServiceConfig(byte[] userId, byte[] password);

        /// <summary>The settings of the bridge daemon's configuration file (bin/bridge); null when it is not installed.</summary>
        Common.Config.NCacheServiceConfig GetBridgeServiceConfig(byte[] userId, byte[] password);

        /// <summary>The settings of the loader daemon's configuration file (bin/loader); null when it is not installed.</summary>
        Common.Config.NCacheServiceConfig GetExecutionServiceConfig(byte[] userId, byte[] password);

        /// <summary>As the one-key overload, for every setting of the configuration.</summary>
        bool ApplyServiceConfig(Common.Config.NCacheServiceConfig config, byte[] userId, byte[] password);

        /// <summary>Writes the settings into the bridge daemon's configuration file; they take effect when it starts again.</summary>
        void ApplyBridgeServiceConfig(Common.Config.NCacheServiceConfig config, byte[] userId, byte[] password);

        /// <summary>Writes the settings into the loader daemon's configuration file; they take effect when it starts again.</summary>
        void ApplyExecutionServiceConfig(Common.Config.NCacheServiceConfig config, byte[] userId, byte[] password);

        /// <summary>As <see cref="GetServerLicenseInfo(bool)"/>, for the caller with these credentials.</summary>
        ServerLicenseInfo GetServerLicenseInfo(byte[] userId, byte[] password, bool getLatestInfo);
    }
}
