using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management.RPC;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Runtime.Exceptions;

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
        }

        /// <summary>The port the management calls are served on.</summary>
        public int ManagementPort => _managementListener.Port;

        public void StopManagement()
        {
            _managementListener?.Stop();
            _managementListener = null;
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
            StartCache(CacheConfigManager.ConfigFile, cacheId);
        }

        public void StopCache(string cacheId, byte[] userId, byte[] password, bool isGracefulShutdown, bool isNodeSpecific, PostActionContext postActionContext = null)
        {
            CheckRegistered(cacheId);
            StopCache(cacheId);
        }

        public bool RegisterCache(string cacheId, Config.NewDom.CacheServerConfig config, string partId = "", bool overwrite = true, byte[] userId = null, byte[] password = null, bool hotApply = false)
        {
            config.Name = cacheId;
            if (!CacheConfigManager.SaveConfiguration(config, overwrite))
                return false;
            if (hotApply && IsRunning(cacheId))
            {
                StopCache(cacheId);
                StartCache(CacheConfigManager.ConfigFile, cacheId);
            }
            return true;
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

        private static void CheckRegistered(string cacheId)
        {
            if (CacheConfigManager.GetConfiguredCache(cacheId) == null)
                throw new ManagementException("Cache '" + cacheId + "' is not registered on this node.");
        }

        /// <summary>Nothing to release here: each caller closes its own connection.</summary>
        void IDisposable.Dispose()
        {
        }
    }
}
