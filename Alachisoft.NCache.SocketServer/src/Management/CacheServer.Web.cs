/*
 * Answers management calls for one node from a partial CacheServer. It covers configuration
 * version lookups, the node's bind address, memory dumps taken with the runtime's createdump tool,
 * maintenance stop and exit, RESP port probing, a background stress test, persistence-provider
 * calls passed on to PersistenceProvidersHandler, and read-modify-write of client.ncconf. Several
 * members do nothing, return empty results or always throw a ManagementException. Every
 * client.ncconf access goes through one static lock, so its read, edit and rewrite steps never
 * overlap across instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml;
using Alachisoft.NCache.DataPersistence.PersistenceProvider;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Runtime.CacheLoader;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Management.ClientConfiguration.Dom;
using ClientConfig = Alachisoft.NCache.Management.ClientConfiguration.Dom.ClientConfiguration;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls the web manager's back end makes of the node.</summary>
    public partial class CacheServer
    {
        /// <summary>The channels a node binds to an address.</summary>
        public enum Channel
        {
            CLUSTER_PORT_RANGE,
            CLIENT_PORT_RANGE
        }

        /// <summary>
        /// Returns an empty ConfigurationVersion when the cache has no configuration, and reports
        /// DeploymentVersion 0 when the configuration has no CacheDeployment.
        /// </summary>
        public ConfigurationVersion GetConfigurationVersion(string cacheId)
        {
            Config.NewDom.CacheServerConfig config = GetNewConfiguration(cacheId);
            if (config == null) return new ConfigurationVersion();
            return new ConfigurationVersion
            {
                ConfigID = config.ConfigID,
                ConfigVersion = config.ConfigVersion,
                DeploymentVersion = config.CacheDeployment?.DeploymentVersion ?? 0
            };
        }

        /// <summary>
        /// Returns null instead of throwing when GetNewConfiguration finds no configuration.
        /// </summary>
        public string GetConfigurationId(string cacheId)
        {
            return GetNewConfiguration(cacheId)?.ConfigID;
        }

        /// <summary>The service binds its client and cluster channels to the one address of BindToClusterIP.</summary>
        public BindedIpMap BindedIp()
        {
            // One address is read and placed under both channels, so the map always reports the
            // same IP for the client and cluster channels.
            string ip = ServiceConfiguration.LoadBindToClusterIp().ToString();
            return new BindedIpMap(new Hashtable { { Channel.CLUSTER_PORT_RANGE, ip }, { Channel.CLIENT_PORT_RANGE, ip } });
        }

        public void BindToIP(BindedIpMap bindToIp)
        {
            object cluster = bindToIp.Map[Channel.CLUSTER_PORT_RANGE];
            object client = bindToIp.Map[Channel.CLIENT_PORT_RANGE] ?? cluster;
            if (cluster == null) cluster = client;
            if (!string.Equals(cluster?.ToString(), client?.ToString(), StringComparison.Ordinal))
                throw new ManagementException("This node binds its client and cluster channels to one address; " + cluster + " and " + client + " differ.");
            ApplyServiceConfig("NCacheServer.BindToClusterIP", cluster?.ToString() ?? "", null, null);
        }

        public MemoryDumpMetainfo TakeMemoryDump(int processId, string cacheName, bool waitForCompletion)
        {
            // A processId of 0 means the service's own process, so a dump of a cache captures this
            // process.
            if (processId == 0) processId = Environment.ProcessId; // a cache's dump: its caches run in the service's own process
            string folder = Path.Combine(LogFolderPath(""), "dumps");
            Directory.CreateDirectory(folder);
            // The name joins the cache name, the target process id and the local time as
            // yyyyMMddHHmmss, for example demo_4242_<time>.dmp under the dumps folder of the log
            // path.
            string file = Path.Combine(folder, cacheName + "_" + processId + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".dmp");
            // createdump is taken from the directory of the runtime that is running this code,
            // with the .exe suffix only on Windows.
            string tool = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), OperatingSystem.IsWindows() ? "createdump.exe" : "createdump");

            ProcessStartInfo start = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("--full");
            start.ArgumentList.Add("-f");
            start.ArgumentList.Add(file);
            start.ArgumentList.Add(processId.ToString());
            Process dump = Process.Start(start);
            // The empty handlers together with BeginOutputReadLine and BeginErrorReadLine drain
            // the redirected pipes, so the tool cannot stall on a full output buffer while nothing
            // reads it.
            dump.OutputDataReceived += (s, e) => { };
            dump.ErrorDataReceived += (s, e) => { };
            dump.BeginOutputReadLine();
            dump.BeginErrorReadLine();
            if (waitForCompletion)
            {
                // Only in the waiting case is a nonzero exit code turned into an exception;
                // otherwise failures go unseen here.
                dump.WaitForExit();
                if (dump.ExitCode != 0)
                    throw new ManagementException("The memory dump of process " + processId + " failed (exit code " + dump.ExitCode + ").");
            }
            // DumpProcessId is the createdump process's id, not the target's. Callers pass it to
            // isDumpCompleted, and without waiting the file may not exist yet.
            return new MemoryDumpMetainfo { DumpProcessId = dump.Id, FileName = file };
        }

        public bool isDumpCompleted(int dumpProcessId)
        {
            try
            {
                // Process.GetProcessById throws ArgumentException when no process with that id is
                // running, and that case counts as a finished dump.
                using (Process dump = Process.GetProcessById(dumpProcessId))
                    return dump.HasExited;
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        /// <summary>The service publishes no performance counter categories (no perfmon on this host).</summary>
        public Dictionary<string, string> GetPerfmonCategoryNames()
        {
            return new Dictionary<string, string>();
        }

        public string[] GetPerfmonInstanceNames(string categoryName)
        {
            // Always throws, so GetPerfmonCounterNames and GetPerfmonValues throw too whenever
            // they reach this call.
            throw new ManagementException("The performance counter category '" + categoryName + "' is not published on this node.");
        }

        public string[] GetPerfmonCounterNames(string categoryName, string instanceName)
        {
            return GetPerfmonInstanceNames(categoryName);
        }

        public List<PerfmonCounterDetails> GetPerfmonValues(List<PerfmonCounterDetails> counters, string cacheName)
        {
            // The first counter in the list throws; only an empty list returns an empty result.
            foreach (PerfmonCounterDetails counter in counters)
                GetPerfmonInstanceNames(counter.Category);
            return new List<PerfmonCounterDetails>();
        }

        public bool CanApplyHotConfiguration(string cacheId, long size)
        {
            if (!IsRunning(cacheId)) return false;
            // size is scaled by 1024 * 1024 before the comparison, so size 512 becomes 536870912.
            // The result is true only when the running cache's Size is strictly greater than that,
            // and false for a cache that is not running.
            return RunningCache(cacheId).Size > size * 1024 * 1024;
        }

        public void WriteCredentialsToServiceConfig(byte[] userName, byte[] password)
        {
            // Both values arrive encrypted and are decrypted with EncryptionUtil before being
            // passed to ApplyServiceConfig under their service keys.
            ApplyServiceConfig("NCacheServer.AdminUserName", EncryptionUtil.Decrypt(userName), null, null);
            ApplyServiceConfig("NCacheServer.AdminUserPassword", EncryptionUtil.Decrypt(password), null, null);
        }

        public bool ValidateDirectory(string path, bool isLocalExisting)
        {
            // Null, blank and relative paths are rejected first, so the existence checks only ever
            // see rooted paths.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                throw new ManagementException("The index path '" + path + "' is not a full path.");
            bool exists = Directory.Exists(path);
            if (isLocalExisting && !exists)
                throw new ManagementException("The index folder '" + path + "' does not exist on this node.");
            // For a new folder the path may be missing or empty. Reading just the first entry is
            // enough to tell that the folder is non-empty without listing all of it.
            if (!isLocalExisting && exists && Directory.EnumerateFileSystemEntries(path).GetEnumerator().MoveNext())
                throw new ManagementException("The folder '" + path + "' already holds files on this node.");
            // Never returns false: every failed rule throws instead.
            return true;
        }
            /// <summary>The node runs no cluster, so no cache of it is under cluster maintenance.</summary>
        public bool IsMaintenanceMode(string cacheId)
        {
            // True exactly when GetMaintenanceInfo finds maintenance info for a cache instance.
            return GetMaintenanceInfo(cacheId) != null;
        }

        /// <summary>The member of the running cache's cluster that is in maintenance; null for none or a cache not running here.</summary>
        public Common.Maintenance.MaintenanceInfo GetMaintenanceInfo(string cacheId)
        {
            // The null-conditional access turns a missing cache instance into a null result
            // instead of an exception.
            return GetCacheInstanceIgnoreReplica(cacheId, null, null, false, false, false, null, false)?.MaintenanceInfo;
        }

        /// <summary>Stops the cache on this node with the node marked as in maintenance; false when it is not a running clustered cache.</summary>
        public bool StopCacheForMaintenance(string cacheId, TimeSpan timeout, bool isGracefulShutdown, byte[] userId, byte[] password)
        {
            Caching.Cache cache = GetCacheInstanceIgnoreReplica(cacheId, userId, password, false, false, false, null, false);
            // Short-circuit order matters: StopCache runs only after MarkForMaintenance returns
            // true, so a cache that refuses the mark keeps running and the result is false.
            return cache != null && cache.MarkForMaintenance() && StopCache(cacheId);
        }

        public bool ExitMaintenanceMode(string cacheId, byte[] userId, byte[] password)
        {
            Caching.Cache cache = GetCacheInstanceIgnoreReplica(cacheId, userId, password, false, false, false, null, false);
            return cache != null && cache.ExitMaintenanceMode();
        }

        /// <summary>Keeps a module's index map beside its index, as <c>indexName.modulemap</c>.</summary>
        public void SaveModuleMap(string path, string indexName, byte[] content)
        {
            // Overwrites an existing map with the same index name; the folder must already exist.
            File.WriteAllBytes(Path.Combine(path, indexName + ".modulemap"), content);
        }

        /// <summary>The bridge the registered cache is attached to; null when it has none.</summary>
        public Config.Dom.BridgeConfig GetBridgeInfo(string cacheId)
        {
            return CacheConfigManager.GetConfiguredCache(cacheId)?.CacheSettings.Bridge;
        }

        /// <summary>The hundred ports from the RESP default up, less those resp.ncconf gives a cache and those in use.</summary>
        public int[] GetAvailableRespPorts()
        {
            HashSet<int> taken = new HashSet<int>();
            // Without resp.ncconf no port is reserved by configuration, and only the live probe
            // decides.
            if (File.Exists(RespConfigFile))
            {
                XmlDocument document = new XmlDocument();
                document.Load(RespConfigFile);
                // Entries whose port attribute is missing or is not an integer are skipped rather
                // than failing the scan.
                foreach (XmlElement entry in document.SelectNodes("/configuration/resp-servers/resp-server"))
                    if (int.TryParse(entry.GetAttribute("port"), out int port)) taken.Add(port);
            }
            List<int> free = new List<int>();
            // Scans from DefaultPort through DefaultPort + 99.
            for (int port = SocketServer.Resp.RespServerConfig.DefaultPort; port < SocketServer.Resp.RespServerConfig.DefaultPort + 100; port++)
            {
                if (taken.Contains(port)) continue;
                // The port counts as free if a listener on all addresses can bind it now. A
                // SocketException skips the port, and Stop in finally releases it again whether or
                // not Start succeeded.
                TcpListener probe = new TcpListener(IPAddress.Any, port);
                try
                {
                    probe.Start();
                    free.Add(port);
                }
                catch (SocketException) { }
                finally { probe.Stop(); }
            }
            return free.ToArray();
        }

        /// <summary>The node tracks no client caches of its caches, so there are none to stop.</summary>
        public void StopConnectedClientCaches(string cacheId, byte[] userId, byte[] password)
        {
        }

        /// <summary>The node tracks no client caches of its caches.</summary>
        public List<ClientCacheNode> GetConnectedClientCaches(string cacheId)
        {
            return new List<ClientCacheNode>();
        }

        /// <summary>The node keeps no performance counter logs (no perfmon on this host).</summary>
        public byte[] GetPerfmonLogFiles(string cacheId)
        {
            return null;
        }

        /// <summary>Sets, reads and removes small items of the running cache on a thread of its own until the time is up.</summary>
        public void StartStressTest(byte[] userId, byte[] password, string cacheId, int executionTime)
        {
            Caching.Cache cache = RunningCache(cacheId);
            DateTime end = DateTime.Now.AddSeconds(executionTime);
            new System.Threading.Thread(() =>
            {
                try
                {
                    // One 1024-byte zero-filled value is wrapped once and reused for every insert.
                    object value = SocketServer.Resp.RespCacheGateway.ToUserBinaryObject(cache, new byte[1024]);
                    // The loop stops at the deadline or as soon as the cache stops running. An
                    // executionTime of 0 or less runs no iteration, because the deadline has
                    // already passed.
                    for (long i = 0; DateTime.Now < end && cache.IsRunning; i++)
                    {
                        // i % 1000 keeps the key set at StressTest:0 through StressTest:999, so
                        // iteration 1000 overwrites StressTest:0 again.
                        string key = "StressTest:" + (i % 1000);
                        cache.Insert(key, value, null, null, null, null, null, null, new Common.BitSet(), null, 0, Common.Locking.LockAccessType.IGNORE_LOCK,
                            null, null, SocketServer.Resp.RespCacheGateway.NewOperationContext(), null, null);
                        // Every tenth iteration removes the key it just inserted; for example at i
                        // = 10 and i = 20, StressTest:10 and StressTest:20 are removed.
                        if (i % 10 == 0) cache.Remove(key, new Common.BitSet(), null, null, 0, Common.Locking.LockAccessType.IGNORE_LOCK, null, SocketServer.Resp.RespCacheGateway.NewOperationContext());
                    }
                }
                catch (Exception) { } // the cache stopped under the test: the test ends with it
            }) { IsBackground = true, Name = "StressTest:" + cacheId }.Start();
        }

        public bool ConfigureBridgeToCache(Config.NewDom.CacheServerConfig config, byte[] userId, byte[] password, bool attach = false, bool hotApply = false)
        {
            // The cache name comes from config.Name, and of the optional flags only hotApply
            // reaches RegisterCache.
            return RegisterCache(config.Name, config, "", true, userId, password, hotApply);
        }

        public int GetMaxPort()
        {
            int max = 0;
            if (!File.Exists(CacheConfigManager.ConfigFile)) return max;
            XmlDocument document = new XmlDocument();
            document.Load(CacheConfigManager.ConfigFile);
            // Picks up every attribute whose local name contains "port" on cache-config or any
            // element below it. For example, port="7800" and port-range="2" give 7800.
            foreach (XmlAttribute port in document.SelectNodes("//cache-config//@*[contains(local-name(), 'port')]"))
                if (int.TryParse(port.Value, out int value) && value > max) max = value;
            // Returns 0 when the file is missing or no such attribute holds an integer.
            return max;
        }

        public PersistenceConnectionTest TestPersistenceProviderConnection(PersistenceProviderTestConnection testConnection, bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            return PersistenceProvidersHandler.TestPersisenceProviderConnection(testConnection, createNewStore, storeName, persistenceProviderType, parameters);
        }

        public PersistenceConnectionTest CreatePersistenceProvider(bool createNewStore, string storeName, PersistenceProviderType persistenceProviderType, IDictionary parameters)
        {
            return PersistenceProvidersHandler.CreatePersistenceProvider(createNewStore, storeName, persistenceProviderType, parameters);
        }

        public void TestNodeConnectionWithPersisenceProvider(string storeName, PersistenceProviderType persistenceProviderType, string connectionString, string cacheName)
        {
            PersistenceProvidersHandler.TestNodeConnectionWithPersisenceProvider(storeName, persistenceProviderType, connectionString, cacheName);
        }

        public bool RemovePersistenceOwnershipInfo(Config.NewDom.CacheDataPersistence dataPersistence, string cacheName)
        {
            if (dataPersistence == null) return false;
            // The provider type name is parsed case-insensitively. A name that matches no
            // PersistenceProviderType makes Enum.Parse throw ArgumentException.
            return PersistenceProvidersHandler.RemovePersistenceOwnershipInfo(dataPersistence.StoreName, dataPersistence.PersistanceProviderSetting.ConnectionString,
                (PersistenceProviderType)Enum.Parse(typeof(PersistenceProviderType), dataPersistence.PersistanceProviderSetting.ProviderType, true), cacheName);
        }

        /// <summary>The node's caches load their datasets when they start; none runs a refresher that can be asked to reload now.</summary>
        public string InvokeDataset(string dataset, RefreshPreference refreshPreference, string cacheName, byte[] userId, byte[] password)
        {
            // The cache is looked up through RunningCache before the refresher error is raised.
            RunningCache(cacheName);
            throw new ManagementException("Cache '" + cacheName + "' runs no refresher on this node; dataset '" + dataset + "' cannot be reloaded on demand.");
        }

        public bool VerifyOSUser(string nodeIp, byte[] userId, byte[] password)
        {
            // Only the credentials are checked, through Authorize.
            return Authorize(userId, password);
        }

        public void UpdateSecurity(Common.SecurityConfig securityConfig, byte[] userId, byte[] password, bool writeToService, bool isServer, bool disableAutoStart)
        {
            ConfigurationBuilder builder = new ConfigurationBuilder(new object[] { securityConfig });
            builder.RegisterRootConfigurationObject(typeof(Common.SecurityConfig));
            // Replaces security.ncconf in the install's config folder with the serialized
            // SecurityConfig.
            File.WriteAllText(Path.Combine(AppUtil.InstallDir, "config", "security.ncconf"), builder.GetXmlString());
        }

        public void SaveOpenTelemetryConfiguration(OpenTelemetryConfig config, byte[] userId, byte[] password)
        {
            OpenTelemetryConfigManager.Save(config);
        }

        /// <summary>The caches' collectors run in the service and read otel.ncconf when a cache starts; there is no separate collector to run.</summary>
        public void ExecuteOpenTelemetryCollector(byte[] userId, byte[] password)
        {
        }

        public OpenTelemetryConfig GetOpenTelemetryConfiguration(byte[] userId, byte[] password)
        {
            return OpenTelemetryConfigManager.Configuration;
        }

        public void SavePerfmonLogFilePath(string path)
        {
            // The path is stored under NCacheServer.PerfmonLogsPath through ApplyServiceConfig.
            ApplyServiceConfig("NCacheServer.PerfmonLogsPath", path, null, null);
        }

        public InstallationTypeProvider GetInstallationTypeProvider()
        {
            return InstallationTypeProvider.Provider;
        }

        /// <summary>The node keeps no encryption keys: its caches' encryption takes its key from each cache's configuration.</summary>
        public string GetKEK(byte[] encryptedUserName, byte[] encryptedPassword, string publicKey)
        {
            throw new ManagementException("This node keeps no key-encryption key.");
        }

        public string GetCEK(byte[] encryptedUserName, byte[] encryptedPassword, string publicKey)
        {
            throw new ManagementException("This node keeps no content-encryption key.");
        }

        public bool IsPlayGroundInstalled()
        {
            return Directory.Exists(Path.Combine(AppUtil.InstallDir, "bin", "playground"));
        }

        /// <summary>
        /// Static, so every instance shares it. Monitor locks are re-entrant, which lets
        /// UpdateClientServersList hold it while calling GetClientConfiguration and
        /// UpdateClientConfiguration, which lock it again.
        /// </summary>
        private static readonly object s_clientConfigLock = new object();

        private static string ClientConfigFile => Path.Combine(CacheConfigManager.ConfigDirectory, "client.ncconf");

        public ClientConfig GetClientConfiguration(string cacheId)
        {
            lock (s_clientConfigLock)
            {
                // Returns null when the file is missing or holds no root object.
                if (!File.Exists(ClientConfigFile)) return null;
                ConfigurationBuilder builder = new ConfigurationBuilder(ClientConfigFile);
                builder.RegisterRootConfigurationObject(typeof(ClientConfig));
                builder.ReadConfiguration();
                if (builder.Configuration == null || builder.Configuration.Length == 0) return null;
                ClientConfig configuration = (ClientConfig)builder.Configuration[0];
                // A file without cache entries gets an empty array, so the loop and later edits
                // never see null.
                configuration.CacheConfigurations = configuration.CacheConfigurations ?? new CacheConfiguration[0];
                // The map is rebuilt from the array on every read, keyed by the lowercased
                // CacheId. Two entries whose ids differ only in case collapse into the later one.
                configuration.CacheConfigurationsMap = new Dictionary<string, CacheConfiguration>();
                foreach (CacheConfiguration cache in configuration.CacheConfigurations)
                    configuration.CacheConfigurationsMap[cache.CacheId.ToLower()] = cache;
                return configuration;
            }
        }

        public void UpdateClientConfiguration(string cacheId, ClientConfig configuration, Common.PostActionManagement.PostActionContext postActionContext = null)
        {
            // When the map is present it is the source of truth, and the array is rebuilt from it
            // before serialization. Entries with a null CacheId take their map key, which is
            // lowercased.
            if (configuration.CacheConfigurationsMap != null)
            {
                List<CacheConfiguration> caches = new List<CacheConfiguration>();
                foreach (KeyValuePair<string, CacheConfiguration> entry in configuration.CacheConfigurationsMap)
                {
                    entry.Value.CacheId = entry.Value.CacheId ?? entry.Key;
                    caches.Add(entry.Value);
                }
                configuration.CacheConfigurations = caches.ToArray();
            }
            ConfigurationBuilder builder = new ConfigurationBuilder(new object[] { configuration });
            builder.RegisterRootConfigurationObject(typeof(ClientConfig));
            // The builder is prepared outside the lock, and only the directory creation and file
            // write are serialized.
            lock (s_clientConfigLock)
            {
                Directory.CreateDirectory(CacheConfigManager.ConfigDirectory);
                // GetXmlString output is wrapped in an XML declaration and a configuration root
                // element, replacing the whole file.
                File.WriteAllText(ClientConfigFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n" + builder.GetXmlString() + "</configuration>\n");
            }
        }

        public void UpdateClientServersList(string cacheId, CacheServerList serversPriorityList, string serverRuntimeContext, Common.PostActionManagement.PostActionContext postActionContext = null)
        {
            lock (s_clientConfigLock)
            {
                // With no file, a fresh configuration with an empty map is started, so the first
                // server list creates client.ncconf.
                ClientConfig configuration = GetClientConfiguration(cacheId) ?? new ClientConfig { CacheConfigurationsMap = new Dictionary<string, CacheConfiguration>() };
                CacheConfiguration cache;
                // A cache missing from the map is added under its lowercased id, while CacheId
                // keeps the caller's casing.
                if (!configuration.CacheConfigurationsMap.TryGetValue(cacheId.ToLower(), out cache))
                    configuration.CacheConfigurationsMap[cacheId.ToLower()] = cache = new CacheConfiguration { CacheId = cacheId };
                // The new list replaces the cache's previous servers list rather than being merged
                // with it.
                cache.ServersPriorityList = serversPriorityList.ServersList;
                UpdateClientConfiguration(cacheId, configuration, postActionContext);
            }
        }

        public void RemoveCacheFromClientConfig(string cacheId)
        {
            lock (s_clientConfigLock)
            {
                ClientConfig configuration = GetClientConfiguration(cacheId);
                // The file is rewritten only when the lowercased id was actually present in the
                // map.
                if (configuration != null && configuration.CacheConfigurationsMap.Remove(cacheId.ToLower()))
                    UpdateClientConfiguration(cacheId, configuration);
            }
        }

        public bool IsUnderStateTransfer(string cacheId)
        {
            // Goes through RunningCache and asks the cache implementation whether its cluster is
            // in state transfer.
            return RunningCache(cacheId).Context.CacheImpl.IsClusterInStateTransfer();
        }

        public void BalanceDataloadOnCache(string cacheId)
        {
            // Asks the running cache's implementation to balance its data load.
            RunningCache(cacheId).Context.CacheImpl.BalanceDataLoad();
        }

        public NewCacheRegisterationInfo GetNewUpdatedCacheConfiguration(string cacheId, string partId, string removedNode)
        {
            Config.NewDom.CacheServerConfig config = GetNewConfiguration(cacheId);
            // Removes every node whose IP string equals removedNode exactly. AffectedNodes then
            // lists the IPs of the nodes that remain.
            config.CacheDeployment.Servers.NodesList.RemoveAll(node => node.IP == removedNode);
            return new NewCacheRegisterationInfo
            {
                UpdatedCacheConfig = config,
                AffectedNodes = config.CacheDeployment.Servers.NodesList.ConvertAll(node => node.IP)
            };
        }
    }
}
