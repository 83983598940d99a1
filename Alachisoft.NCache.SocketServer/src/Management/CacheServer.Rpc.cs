using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Alachisoft.NCache.Caching.Statistics;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.RPC;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.SocketServer.Resp;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// The management calls of the tools, served on the management port: the caches of
    /// <c>config.ncconf</c> (<see cref="CacheConfigManager"/>) and the ones running here. No post
    /// actions are configured on this node, so the post-action contexts the calls carry lead to
    /// none; the credentials are the caller's, as on the cache servers.
    /// </summary>
    public partial class CacheServer : ICacheServer
    {
        private RpcListener _managementListener;
        private IPAddress _managementAddress;

        /// <summary>Serves the management calls on the address and port until <see cref="StopManagement"/>.</summary>
        public void StartManagement(IPAddress address, int port)
        {
            RpcListener listener = new RpcListener(address, port);
            listener.Register(NCacheRPCService.ObjectName, typeof(ICacheServer), this);
            listener.Start();
            _managementAddress = address;
            _managementListener = listener;
            // The loser of a split-brain merge restarts its cache as the management restarts one.
            Caching.CacheRenderer.CacheRestarter = cache =>
            {
                lock (_sync)
                    if (!_caches.TryGetValue(cache.Name, out Caching.Cache served) || !ReferenceEquals(served, cache)) return false;
                StopCache(cache.Name);
                StartServedCache(cache.Name);
                return true;
            };
        }

        /// <summary>The port the management calls are served on.</summary>
        public int ManagementPort => _managementListener.Port;

        public void StopManagement()
        {
            _managementListener?.Stop();
            _managementListener = null;
            Caching.CacheRenderer.CacheRestarter = null;
        }

        public ArrayList GetRunningCaches(string userId, string password)
        {
            return new ArrayList((ICollection)RunningCaches);
        }

        public Hashtable GetCacheProps(byte[] userId, byte[] password)
        {
            Hashtable props = new Hashtable(StringComparer.OrdinalIgnoreCase);
            foreach (Config.NewDom.CacheServerConfig config in CacheConfigManager.GetConfiguredCaches())
                props[config.Name] = DomHelper.convertToOldDom(config);
            return props;
        }

        public Config.Dom.CacheServerConfig GetCacheConfiguration(string cacheId)
        {
            return DomHelper.convertToOldDom(CacheConfigManager.GetConfiguredCache(cacheId));
        }

        public Config.NewDom.CacheServerConfig GetNewConfiguration(string cacheId)
        {
            return CacheConfigManager.GetConfiguredCache(cacheId);
        }

        public bool IsCacheRegistered(string cacheId)
        {
            return CacheConfigManager.GetConfiguredCache(cacheId) != null;
        }

        public bool IsRunning(string cacheId)
        {
            return RunningCaches.Contains(cacheId, StringComparer.OrdinalIgnoreCase);
        }

        public void StartCache(string cacheId, string serverName, byte[] userId, byte[] password, PostActionContext postActionContext)
        {
            CheckRegistered(cacheId);
            StartServedCache(cacheId);
        }

        public void StopCache(string cacheId, byte[] userId, byte[] password, bool isGracefulShutdown, bool isNodeSpecific, PostActionContext postActionContext = null)
        {
            CheckRegistered(cacheId);
            StopCache(cacheId);
        }

        public bool RegisterCache(string cacheId, Config.NewDom.CacheServerConfig config, string partId = "", bool overwrite = true, byte[] userId = null, byte[] password = null, bool hotApply = false)
        {
            // Cache names are matched ignoring case: a caller's other casing of the configured name
            // keeps the name the cache is configured, served and reached under.
            if (string.Equals(config.Name, cacheId, StringComparison.OrdinalIgnoreCase))
                cacheId = config.Name;
            config.Name = cacheId;
            // A member the servers list at its own cluster port keeps that port: a configuration applied to every member was read from one of them.
            int ownPort = CacheConfigManager.GetConfiguredCache(cacheId)?.CacheSettings?.CacheTopology?.ClusterSettings?.Channel.TcpPort ?? 0;
            if (ownPort != 0 && config.CacheDeployment?.Servers.NodesList.Exists(node => node.Port == ownPort) == true)
                config.CacheSettings.CacheTopology.ClusterSettings.Channel.TcpPort = ownPort;
            if (!CacheConfigManager.SaveConfiguration(config, overwrite))
                return false;
            // A running cache takes its size, clean-up interval, eviction and logging in place and keeps its items; the rest waits for its next start.
            if (hotApply && IsRunning(cacheId))
            {
                Config.Dom.CacheServerConfig applied = DomHelper.convertToOldDom(config);
                Config.Dom.EvictionPolicy eviction = config.CacheSettings?.EvictionPolicy ?? new Config.Dom.EvictionPolicy();
                RunningCache(cacheId).ApplyHotConfiguration(new Caching.HotConfig { CacheMaxSize = applied.Storage.Size * 1024 * 1024, CleanInterval = applied.CleanInterval, Log = applied.Log, EvictionEnabled = eviction.Enabled, EvictionPolicy = eviction.Policy, EvictionRatio = eviction.EvictionRatio });
            }
            return true;
        }

        public void StartCache(string cacheId, string serverName, byte[] userId, byte[] password, bool twoPhaseInitialization, ServerLicenseInfo licenseInfo, string registerAs, PostActionContext postActionContext = null)
        {
            StartCache(cacheId, serverName, userId, password, postActionContext);
        }

        public bool RegisterCache(string cacheId, Config.NewDom.CacheServerConfig config, string partId, bool overwrite, byte[] userId, byte[] password, bool hotApply, ServerLicenseInfo licenseInfo, string registerAs, PostActionContext postActionContext = null, bool enableResp = false, int respPort = 0, Hashtable respServerConfig = null)
        {
            if (!RegisterCache(cacheId, config, partId, overwrite, userId, password, hotApply))
                return false;
            // A member's RESP listener binds its own address (or, with none, its client-server IP), not that of the member the entry was read from.
            if (respServerConfig?.ContainsKey("bind-ip") == true)
                respServerConfig["bind-ip"] = GetRespServerConfig(cacheId)?["bind-ip"] ?? "";
            if (respServerConfig != null)
                WriteRespEntry(cacheId, respServerConfig);
            if (enableResp)
                WriteRespEntry(cacheId, new Hashtable { { "enabled", "true" }, { "port", respPort } });
            return true;
        }

        public Hashtable GetRespServerConfig(string cacheId)
        {
            if (!File.Exists(RespConfigFile)) return null;
            XmlDocument document = new XmlDocument();
            document.Load(RespConfigFile);
            XmlElement entry = RespEntry(document, cacheId);
            if (entry == null) return null;
            Hashtable config = new Hashtable();
            foreach (XmlAttribute attribute in entry.Attributes)
                config[attribute.Name] = attribute.Value;
            return config;
        }

        public bool UnregisterCache(string cacheId, string partId, byte[] userId, byte[] password, bool isGracefulShutdown, bool removeServerOnly, bool removePersistedData, PostActionContext postActionContext = null)
        {
            StopCache(cacheId);
            return CacheConfigManager.RemoveConfiguration(cacheId);
        }

        public CacheStatusOnServerContainer IsClusteredCache(string cacheId)
        {
            Config.NewDom.CacheServerConfig config = CacheConfigManager.GetConfiguredCache(cacheId);
            return new CacheStatusOnServerContainer
            {
                cacheStatus = config == null ? Common.Enum.CacheStatusOnServer.notRegistered
                    : TopologyOf(config) == Common.Enum.CacheTopology.Local ? Common.Enum.CacheStatusOnServer.localCache
                    : Common.Enum.CacheStatusOnServer.clusteredCache,
            };
        }

        public void CopyAssemblies(string cacheId, Dictionary<string, byte[]> files)
        {
            string folder = DeployFolder(cacheId);
            Directory.CreateDirectory(folder);
            foreach (KeyValuePair<string, byte[]> file in files)
                File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(file.Key)), file.Value);
        }

        public Dictionary<string, byte[]> GetAssemblies(string cacheId)
        {
            string folder = DeployFolder(cacheId);
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder))
                    files[Path.GetFileName(file)] = File.ReadAllBytes(file);
            return files;
        }

        public ConfiguredCacheInfo[] GetAllConfiguredCaches()
        {
            return CacheConfigManager.GetConfiguredCaches()
                .Select(config => new ConfiguredCacheInfo { CacheId = config.Name, Topology = TopologyOf(config) })
                .ToArray();
        }

        public Dictionary<string, Config.NewDom.CacheServerConfig> GetConfigurationOfAllCaches(Common.Enum.CacheTopology cacheTopology)
        {
            Dictionary<string, Config.NewDom.CacheServerConfig> caches = new Dictionary<string, Config.NewDom.CacheServerConfig>(StringComparer.OrdinalIgnoreCase);
            foreach (Config.NewDom.CacheServerConfig config in CacheConfigManager.GetConfiguredCaches())
                if ((TopologyOf(config) == Common.Enum.CacheTopology.Local) == (cacheTopology == Common.Enum.CacheTopology.Local))
                    caches[config.Name] = config;
            return caches;
        }

        public CacheStatistics GetStatistics(string cacheId)
        {
            return RunningCache(cacheId).Statistics;
        }

        public void ClearCache(string cacheId, byte[] userId, byte[] password)
        {
            RunningCache(cacheId).Clear(new Common.BitSet(), null, new Caching.OperationContext());
        }

        public byte[] GetConfigurationFileContent(string fileName)
        {
            string path = ConfigurationFilePath(fileName);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void SaveConfigurationFileContent(string fileName, byte[] content)
        {
            File.WriteAllBytes(ConfigurationFilePath(fileName), content);
        }

        public string GetBindIP()
        {
            return _managementAddress?.ToString();
        }

        /// <summary>The file of that name in the configuration folder.</summary>
        private static string ConfigurationFilePath(string fileName)
        {
            return Path.Combine(CacheConfigManager.ConfigDirectory, Path.GetFileName(fileName));
        }

        /// <summary>
        /// Starts the cache of <c>config.ncconf</c> as the service starts it: with its RESP
        /// listener, which closes when the cache stops. A running cache is left as it is.
        /// </summary>
        private void StartServedCache(string cacheId)
        {
            if (IsRunning(cacheId)) return;
            Caching.Cache cache = StartCache(CacheConfigManager.ConfigFile, cacheId);
            int errorCode = 0;
            RespListener.Start(cacheId, ServiceConfiguration.BindToClusterIP, SocketServer.Statistics.SocketServerRenderer.StatsOf(cache), ref errorCode);
        }

        /// <summary>The cache running here under the name; a ManagementException when none runs.</summary>
        private Caching.Cache RunningCache(string cacheId)
        {
            Caching.Cache cache = GetCacheInstanceIgnoreReplica(cacheId, null, null, false, false, false, null, false);
            if (cache == null || !cache.IsRunning)
                throw new ManagementException("Cache '" + cacheId + "' is not running on this node.");
            return cache;
        }

        /// <summary>The cache's folder of the deploy folder, where its providers are loaded from.</summary>
        private static string DeployFolder(string cacheId)
        {
            return Path.Combine(Common.AppUtil.DeployedAssemblyDir, Path.GetFileName(cacheId));
        }

        private static Common.Enum.CacheTopology TopologyOf(Config.NewDom.CacheServerConfig config)
        {
            return DomHelper.convertToOldDom(config).CacheType == "local-cache" ? Common.Enum.CacheTopology.Local : Common.Enum.CacheTopology.Clustered;
        }

        private static string RespConfigFile => Path.Combine(CacheConfigManager.ConfigDirectory, "resp.ncconf");

        private static XmlElement RespEntry(XmlDocument document, string cacheId)
        {
            return document.SelectNodes("/configuration/resp-servers/resp-server").OfType<XmlElement>()
                .FirstOrDefault(e => string.Equals(e.GetAttribute("cache-id"), cacheId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Sets the attributes of the cache's RESP listener entry in <c>resp.ncconf</c>, for the service's next start of the cache.</summary>
        private static void WriteRespEntry(string cacheId, IDictionary attributes)
        {
            XmlDocument document = new XmlDocument();
            if (File.Exists(RespConfigFile)) document.Load(RespConfigFile);
            else document.LoadXml("<configuration><resp-servers/></configuration>");
            XmlElement entry = RespEntry(document, cacheId);
            if (entry == null)
            {
                XmlNode servers = document.SelectSingleNode("/configuration/resp-servers")
                    ?? document.DocumentElement.AppendChild(document.CreateElement("resp-servers"));
                entry = (XmlElement)servers.AppendChild(document.CreateElement("resp-server"));
                entry.SetAttribute("cache-id", cacheId);
            }
            foreach (DictionaryEntry attribute in attributes)
                entry.SetAttribute(attribute.Key.ToString(), Convert.ToString(attribute.Value));
            entry.SetAttribute("cache-id", cacheId);
            document.Save(RespConfigFile);
        }

        private static void CheckRegistered(string cacheId)
        {
            if (CacheConfigManager.GetConfiguredCache(cacheId) == null)
                throw new ManagementException("Cache '" + cacheId + "' is not registered on this node.");
        }

        /// <summary>Nothing to watch here: the callers' connections keep their own, and this object has no connection to drop.</summary>
        public void ChannelDisconnected(Common.Communication.IChannelDisconnected channelDisconnected)
        {
        }

        /// <summary>Nothing to release here: each caller closes its own connection.</summary>
        void IDisposable.Dispose()
        {
        }
    }
}
