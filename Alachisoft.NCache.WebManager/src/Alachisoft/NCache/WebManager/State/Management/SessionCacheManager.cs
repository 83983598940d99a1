/*
 * Per-session registry of cache managers keyed by configuration ID. The CreateOrGet methods build
 * a cluster, local or client manager on first request, initialize it, store it and raise
 * CacheChanged with AddCache; the cluster variant also refreshes a stored manager's configuration
 * when a newer version arrives. Removal moves a manager into a second dictionary and raises
 * RemoveCache, and EverContained consults both dictionaries. Dashboard views split managers by
 * topology string and build detail records. UpdateExistingClusteredCaches trims them against a
 * fresh cluster view, while a separate list only marks which config IDs are hidden from view.
 */
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.PremiseProvider.Hook;
using Alachisoft.NCache.PremiseProvider.Model;
using Alachisoft.NCache.PremiseProvider.Utility;
using Alachisoft.NCache.WebManager.Exceptions;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Alachisoft.NCache.WebManager.State.Management
{
    public class SessionCacheManager
    {
        private readonly ICacheUpdateOperationHook _cacheUpdateOperationHook;

        public IDictionary<string, CacheManagerBase> _cacheManagers;
        /// <summary>
        /// Managers taken out by RemoveCacheManager stay here so EverContained can still recognise
        /// them; a later removal under the same ID overwrites the entry.
        /// </summary>
        public IDictionary<string, CacheManagerBase> _removedCacheManagers;
        IList<string> _removedFromViewCaches;

        /// <summary>
        /// Each new manager is given the event's handler list as it stands at creation time.
        /// Handlers added here later are not attached to managers that already exist.
        /// </summary>
        public event CacheChanged CacheChanged;

        public SessionCacheManager(ICacheUpdateOperationHook cacheUpdateOperationHook)
        {
            _cacheUpdateOperationHook = cacheUpdateOperationHook;
            _removedFromViewCaches = new List<string>();

            _cacheManagers = new ConcurrentDictionary<string, CacheManagerBase>();
            _removedCacheManagers = new ConcurrentDictionary<string, CacheManagerBase>();
        }

        public ClusterCacheManager CreateOrGetClusterCacheManager(CacheManagerParams cacheParams, bool fromBridgeConfiguration = false)
        {
            CacheServerConfig cacheConfig = cacheParams.CacheConfig;

            // A stored manager is refreshed rather than replaced. Example: a stored ConfigVersion
            // of 3 and an incoming 4 trigger UpdateCacheConfig. If either DeploymentVersion is
            // null, the lifted comparison is false, so only ConfigVersion can trigger the update.
            if (_cacheManagers.TryGetValue(cacheConfig.ConfigID, out var cacheManager))
            {
                if (cacheConfig.ConfigVersion > cacheManager.CacheSettings.ConfigVersion ||
                   (cacheConfig.CacheDeployment?.DeploymentVersion > cacheManager.CacheSettings.CacheDeployment?.DeploymentVersion))
                {
                    cacheManager.UpdateCacheConfig(cacheConfig);
                }
            }
            else
            if (!fromBridgeConfiguration)
            {
                // Reached only when the ID is unknown and the call does not come from bridge
                // configuration. In that bridge case the method returns null.
                cacheManager = new ClusterCacheManager(cacheConfig, NodeManager.Instance, UICommunicator.Instance, cacheParams.Logger)
                {
                    Hook = _cacheUpdateOperationHook
                };
                cacheManager.CacheChanged += this.CacheChanged;

                // The manager is stored only after Initialize returns. If it throws, nothing is
                // registered and no AddCache event is raised.
                cacheManager.Initialize();

                _cacheManagers[cacheConfig.ConfigID] = cacheManager;

                CacheChanged?.Invoke(_cacheUpdateOperationHook, cacheManager, CacheChangeType.AddCache);
            }

            // The `as` cast returns null if the ID is already held by a local or client manager.
            return cacheManager as ClusterCacheManager;
        }
        
        public ICollection<string> GetCachesConfigKeys()
        {
          // Returns the keys of the live registry, covering all topologies.
          return _cacheManagers.Keys;
        }

        public LocalCacheManager CreateOrGetLocalCacheManager(string serverIp, CacheManagerParams cacheParams)
        {
            CacheServerConfig cacheConfig = cacheParams.CacheConfig;
            CacheManagerBase cacheManager = null;
            // Unlike the cluster variant, an existing manager is returned without any version
            // check, and serverIp is used only when creating one.
            if (!_cacheManagers.TryGetValue(cacheConfig.ConfigID, out cacheManager))
            {
                cacheManager = new LocalCacheManager(serverIp, cacheConfig, NodeManager.Instance, UICommunicator.Instance, cacheParams.Logger)
                {
                    Hook = _cacheUpdateOperationHook
                };
                cacheManager.CacheChanged += this.CacheChanged;

                cacheManager.Initialize();

                _cacheManagers[cacheConfig.ConfigID] = cacheManager;

                CacheChanged?.Invoke(_cacheUpdateOperationHook, cacheManager, CacheChangeType.AddCache);
            }

            return cacheManager as LocalCacheManager;
        }

        public ClientCacheManager CreateOrGetClientCacheManager(string serverIp, CacheManagerParams cacheParams)
        {
            CacheServerConfig cacheConfig = cacheParams.CacheConfig;
			CacheManagerBase cacheManager;

			// Same create, initialize, store and announce sequence as the local variant; the `as`
			// cast returns null when the ID belongs to another manager type.
			if (!_cacheManagers.TryGetValue(cacheConfig.ConfigID, out cacheManager))
			{
				cacheManager = new ClientCacheManager(serverIp, cacheConfig, NodeManager.Instance, UICommunicator.Instance, cacheParams.Logger)
				{
					Hook = _cacheUpdateOperationHook
				};
				cacheManager.CacheChanged += this.CacheChanged;

				cacheManager.Initialize();

				_cacheManagers[cacheConfig.ConfigID] = cacheManager;

				CacheChanged?.Invoke(_cacheUpdateOperationHook, cacheManager, CacheChangeType.AddCache);
			}

			return cacheManager as ClientCacheManager;
		}

        public CacheManagerBase GetCacheManager(string configID)
        {
            // Null, empty and whitespace-only IDs are rejected. The lookup itself uses the ID
            // untrimmed.
            if (string.IsNullOrEmpty(configID?.Trim()) || !_cacheManagers.TryGetValue(configID, out var cacheManager))
            {
                throw new CacheNotFoundException(string.Empty, configID);
            }

            return cacheManager;
        }

        public string GetConfigIdCacheName(string cacheName)
        {
            if (!string.IsNullOrEmpty(cacheName))
            {
                // The match ignores case through ToLower and returns the first manager found in
                // enumeration order. An empty name or no match throws.
                foreach (var cmgr in _cacheManagers.Values)
                {
                    if (cmgr.CacheName.ToLower().Equals(cacheName.ToLower()))
                    {
                        return cmgr.ConfigId;
                    }
                }
            }

            throw new CacheNotFoundException(cacheName, string.Empty);
        }
        public void AddCacheInRemovedViewList(string configId)
        {
            if (!string.IsNullOrEmpty(configId))
            {
                // Duplicates are skipped, so each config ID appears at most once in the hidden
                // list.
                if (!_removedFromViewCaches.Contains(configId))
                {
                    _removedFromViewCaches.Add(configId);
                }
            }
        }

        public void RemoveCacheFromRemovedViewList(string configId)
        {
            if (!string.IsNullOrEmpty(configId))
            {
                if (_removedFromViewCaches.Contains(configId))
                {
                    _removedFromViewCaches.Remove(configId);
                }
            }
        }
        /// <summary>
        /// For scalibity and support of multiple cache to maintian the in view/store cache list
        /// </summary>
        public bool IsCacheRemovedFromView(string configID)
        {
            if (!string.IsNullOrEmpty(configID))
            {
                if (_removedFromViewCaches.Contains(configID))
                {
                    return true;
                }
            }
            return false;
        }

        public void RemoveCacheManager(string configID)
        {
            // The event is raised only when Remove succeeds, so two concurrent removals of one ID
            // announce it once.
            if (_cacheManagers.TryGetValue(configID, out var cacheManager))
            {
                if (_cacheManagers.Remove(configID))
                {
                    _removedCacheManagers[configID] = cacheManager;
                    CacheChanged?.Invoke(_cacheUpdateOperationHook, cacheManager, CacheChangeType.RemoveCache);
                }
            }
        }

        public IDictionary<string, CacheDetails> GetExistingClusteredCaches()
        {
            IDictionary<string, CacheDetails> cachesDetail = new Dictionary<string, CacheDetails>();
            foreach (KeyValuePair<string, CacheManagerBase> ch in _cacheManagers)
            {
                string topology = ch.Value.CacheSettings.CacheSettings.CacheTopology.Topology;
                // Any topology other than local-cache or client-cache is treated as clustered, and
                // its manager is cast directly to ClusterCacheManager.
                if (topology != "local-cache" && topology != "client-cache")
                {
                    ClusterCacheManager ccm = (ClusterCacheManager)ch.Value;
                    ArrayList info = new ArrayList();

                    foreach (ServerNode node in ch.Value.CacheSettings.CacheDeployment.Servers.NodesList)
                    {
                        bool isNodeUnAvailable = ccm.IsNodeUnAvailable(node.IP);
                        info.Add(new ServerStatus()
                        {
                            NodeIP = node.IP,
                            NodeIpAndName = isNodeUnAvailable ? node.IP : GetNodeIpAndName(node.IP),
                            NodeStatus = isNodeUnAvailable ? "Unavailable" : "--",
                            LicenseStatus = "--",
                        });
                    }

                    CacheDetails details = new CacheDetails()
                    {
                        Name = ch.Value.CacheName,
                        Topology = ch.Value.CacheSettings.CacheSettings.CacheTopology.Topology,
                        Servers = new ArrayList(ch.Value.CacheSettings.CacheDeployment.Servers.NodesList),
                        ConfigId = ch.Value.CacheSettings.ConfigID,
                        ServerInfos = info,
                        OSPlatform = ccm.OSPlatform,
                        ClientCacheConfigId = ccm.GetClientCacheConfigId,
                        ClientCacheEnabled = ccm.CacheSettings.CacheSettings.ClientCache != null && ccm.CacheSettings.CacheSettings.ClientCache.Enabled,
                        StoreType = ccm.CacheSettings.Store
                    };

                    if (ch.Value.CacheSettings.CacheSettings.Bridge != null)
                    {
                        details.IsBridgeCache = true;
                    }

                    cachesDetail.Add(details.ConfigId, details);
                }
            }

            return cachesDetail;
        }

        /// <summary>
        /// This function Updates the Cache Manager in case any server-node is removed from the cluster
        /// </summary>
        public void UpdateExistingClusteredCaches(IDictionary<string, CacheDetails> cachesDetail)
        {
            //List maintained to make sure cacheManagers are not removed during iteration
            List<string> cachesToRemove = new List<string>();

            // For each clustered manager, the stored server list is compared with the fresh view.
            // IDs missing from the view are collected for removal after the loop, because the
            // dictionary cannot change during its own enumeration.
            foreach (KeyValuePair<string, CacheManagerBase> ch in _cacheManagers)
            {
                string cacheConfigID = ch.Key;
                string topology = ch.Value.CacheSettings.CacheSettings.CacheTopology.Topology;
                if (topology != "local-cache" && topology != "client-cache")
                {
                    if (!cachesDetail.TryGetValue(cacheConfigID, out var cacheView))
                    {
                        //Cache has been stopped we need to stop
                        cachesToRemove.Add(cacheConfigID);
                        continue;
                    }

                    var nodeIPs = ch.Value.CacheSettings.CacheDeployment.Servers.NodesList;
                    List<ServerNode> removedNodes = new List<ServerNode>();

                    foreach (ServerNode node in nodeIPs)
                    {
                        bool found = false;
                        // Example: stored nodes A, B and C with a view listing A and C leave B in
                        // removedNodes. The stored NodesList is then edited in place.
                        foreach (ServerStatus item in cacheView.ServerInfos)
                        {
                            if (item.NodeIP.Equals(node.IP))
                            {
                                found = true;
                            }
                        }
                        if (!found)
                        {
                            removedNodes.Add(node);
                        }
                    }
                    foreach (ServerNode node in removedNodes)
                    {
                        nodeIPs.Remove(node);
                    }
                }
            }

            //Due to the network connectivity issue some of the caches are removed from the dashboard we need to remove them from the session as well
            foreach (string configId in cachesToRemove)
            {
                // Unlike RemoveCacheManager, this drops the manager without raising RemoveCache or
                // recording it among removed managers.
                _cacheManagers.Remove(configId);
            }
        }

        public List<NotificationInfo> GetNotifications()
        {
            List<NotificationInfo> notifications = new List<NotificationInfo>();
            foreach (KeyValuePair<string, CacheManagerBase> ch in _cacheManagers)
            {
                // Per-cache notifications come first, followed by the node manager's shared ones.
                notifications.AddRange(ch.Value.GetNotification());
            }
            notifications.AddRange(NodeManager.Instance.GetNotifications());

            return notifications;
        }

        public IDictionary<string, LocalCacheDetails> GetExistingLocalCaches()
        {
            IDictionary<string, LocalCacheDetails> cachesDetail = new Dictionary<string, LocalCacheDetails>();

            foreach (KeyValuePair<string, CacheManagerBase> ch in _cacheManagers)
            {
                string topology = ch.Value.CacheSettings.CacheSettings.CacheTopology.Topology;
                if (topology == "local-cache" || topology == "client-cache")
                {
                    // Client-cache entries are cast to LocalCacheManager here as well.
                    LocalCacheManager lcm = (LocalCacheManager)ch.Value;
                    ServerStatus info = lcm.GetServerStatus(getLatestInfo: true);

                    string osPlatform = lcm.GetOSPlatForm();

                    LocalCacheDetails details = new LocalCacheDetails()
                    {
                        Name = ch.Value.CacheName,
                        Topology = ch.Value.CacheSettings.CacheSettings.CacheTopology.Topology,
                        ConfigId = ch.Value.CacheSettings.ConfigID,
                        ServerInfo = info,
                        OSPlatform = osPlatform,
                        IsInproc = ch.Value.CacheSettings.CacheSettings.InProc,
                        StoreType = ch.Value.CacheSettings.Store
                    };

                    cachesDetail.Add(details.ConfigId, details);
                }
            }
            return cachesDetail;
        }

        public bool Contains(CacheManagerBase manager)
        {
            // Matches only when the registry holds a manager under the same config ID that
            // compares equal with ==. A different manager later registered under that ID does not
            // count.
            return manager != null && 
                _cacheManagers.TryGetValue(manager.CacheSettings.ConfigID, out var cacheManager) &&
                cacheManager == manager;
        }

        public bool EverContained(CacheManagerBase manager, bool forgetWhenFound = true)
        {
            if (manager == null)
            {
                return false;
            }

            if (Contains(manager))
            {
                return true;
            }

            
            // With forgetWhenFound set, a removed manager is recognised once. Example: after
            // RemoveCacheManager, the first call returns true and drops the entry, so a second
            // call returns false.
            if (_removedCacheManagers.TryGetValue(manager.CacheSettings.ConfigID, out var removedCacheManager) &&
                removedCacheManager == manager)
            {
                // Removes the entry once when forgetting is requested. If another thread has
                // already removed the key, there is nothing left to remove.
                if (forgetWhenFound) { _removedCacheManagers.Remove(manager.CacheSettings.ConfigID); }
                return true;
            }

            return false;
        }

        public string GetNodeIpAndName(string nodeIp)
        {
            try
            {
                // Any failure while resolving the node falls back to the raw IP, so dashboard
                // views still get a display value.
                return NodeManager.Instance.CreateOrGet(nodeIp).GetNodeIpAndName();
            }
            catch
            {
                return nodeIp;
            }
        }
    }
}
