/*
 * Edits one client node's settings for a clustered cache. OnGet finds the cache manager in the
 * session by config id and pulls an IPv4 address out of the ip argument. It then loads that node's
 * client configuration and copies its node-level connection values, and this cache's entry, into
 * bound properties. It also lists provider names from the server cache's backing source. OnPost
 * reloads the same manager, node and configuration from the ConfigId and ClientNodeIp that binding
 * brings back, overwrites them with the posted values, rebuilds the server priority list and
 * applies the result to the node, so both ids must be sent back with the form.
 */
using Alachisoft.NCache.Management.ClientConfiguration.Dom;
using Alachisoft.NCache.PremiseProvider;
using Alachisoft.NCache.WebManager;
using Alachisoft.NCache.WebManager.Exceptions;
using Alachisoft.NCache.WebManager.Pages;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QuaroTix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;
using Microsoft.Extensions.Primitives;

namespace QuaroTix.Pages.ClusteredCaches
{
    /// <summary>
    /// Page model for editing one client node's connection settings, default providers and server
    /// priority list for a clustered cache.
    /// </summary>
    public class clientnodesettingsModel : AbstractPageModel
    {
        [BindProperty]
        public string ClientNodeIp { get; set; }

        [BindProperty]
        public string ConfigId { get; set; }

        [BindProperty]
        public string ClientCacheConfigId { get; set; }

        /// <summary>
        /// These initial values survive only into an OnPost whose form leaves the field out,
        /// because OnGet replaces every one of them from the node's configuration before rendering.
        /// </summary>
        [BindProperty]
        public int ServerPort { get; set; } = 9800;

        [BindProperty]
        public int ConnectionTimeout { get; set; } = 5;

        [BindProperty]
        public int ConnectionRetries { get; set; } = 3;

        [BindProperty]
        public int RetryInterval { get; set; } = 1;

        [BindProperty]
        public int ClientRequestTimeout { get; set; } = 90;

        [BindProperty]
        public string SyncMode { get; set; } = "Optimistic";

        [BindProperty]
        public bool EnableClientLoadBalancing { get; set; }

        [BindProperty]
        public bool SkipUnavailableClientCache { get; set; }

        [BindProperty]
        public int RetryL1ConnectionInterval { get; set; }

        [BindProperty]
        public string ClientCacheId { get; set; }

        /// <summary>
        /// Not bound, so it is filled only by OnGet and is null while handling a post; the same
        /// holds for WriteThruProviders and ServersList.
        /// </summary>
        public ArrayList ReadThruProviders { get; set; }

        [BindProperty]
        public string ReadThruProvider { get; set; } = "";

        public ArrayList WriteThruProviders { get; set; }

        [BindProperty]
        public string WriteThruProvider { get; set; } = "";

        /// <summary>
        /// Keyed by priority index, the same shape OnPost builds: key 0 is the highest-priority
        /// server.
        /// </summary>
        public Dictionary<int, CacheServer> ServersList { get; set; }

        public clientnodesettingsModel(Alachisoft.NCache.WebManager.DependencyInjection.IDependencyInverter inverter) : base(inverter)
        {
        }


        private string GetIPAddress(string ip)
        {
            string pattern = @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b";
            Match match = Regex.Match(ip, pattern);
            if (match.Success)
            {
                return match.Value;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// The ip argument may carry more than an address; only the extracted address is used for
        /// the lookup and stored in ClientNodeIp.
        /// </summary>
        public void OnGet(string configId, string ip)
        {
            var manager = SessionCacheManager.GetCacheManager(configId) as ClusterCacheManager;
            string clientIp = GetIPAddress(ip);
            var node = manager.GetConnection(clientIp);
            if (node == null)
                throw new UnavailableClientNodeException(clientIp, null);

            // Three lookups run in order: connection, client configuration, then this cache's
            // entry. Each failure throws its own exception carrying the client address.
            var clientConfiguration = manager.GetClientConfiguration(node);

            if (clientConfiguration == null)
                throw new ClientConfigurationsNotFoundException(clientIp, null);

            CacheConfiguration cacheConfig;
            // The client configuration map is keyed by the lower-cased cache name, so the lookup
            // lower-cases too.
            if (!clientConfiguration.CacheConfigurationsMap.TryGetValue(manager.CacheName.ToLower(), out cacheConfig))
                throw new ClientNodeCacheConfigNotFoundException(manager.CacheName.ToLower(), null, clientIp, null);

            this.ClientNodeIp = clientIp;
            this.ConfigId = configId;

            this.ServersList = cacheConfig.ServersPriorityList;
            // The client cache name is taken from the server-side cache settings, not from the
            // client node; it is passed on when redirecting after save.
            this.ClientCacheConfigId = manager.CacheSettings.CacheSettings.ClientCache?.Name;
            // These five values come from the client configuration's node section rather than from
            // this cache's entry, so saving them affects that whole client configuration.
            this.ServerPort = clientConfiguration.NodeConfiguration.ServerPort;
            this.ConnectionTimeout = clientConfiguration.NodeConfiguration.ConnectionTimeout;
            this.ConnectionRetries = clientConfiguration.NodeConfiguration.ConnectionRetries;
            this.RetryInterval = clientConfiguration.NodeConfiguration.RetryInterval;
            this.ClientRequestTimeout = clientConfiguration.NodeConfiguration.RequestTimeout;
            this.EnableClientLoadBalancing = cacheConfig.LoadBalance;
            this.ClientCacheId = cacheConfig.ClientCacheId;
            this.SkipUnavailableClientCache = cacheConfig.SkipUnavailableClientCache;
            this.RetryL1ConnectionInterval = cacheConfig.RetryL1ConnectionInterval;
            this.ReadThruProvider = cacheConfig.DefaultReadThruProvider;
            this.WriteThruProvider = cacheConfig.DefaultWriteThruProvider;
            // Both lists are created on every GET, so the page never shows providers left over
            // from a previous request.
            ReadThruProviders = new ArrayList();
            WriteThruProviders = new ArrayList();
            // Provider lists stay empty when the cache has no backing source, leaving only the
            // defaults read from the client config.
            if (manager.CacheSettings.CacheSettings.BackingSource != null)
            {
                // Null entries in either provider collection are skipped, and only each provider's
                // name is kept for the drop-downs.
                if (manager.CacheSettings.CacheSettings.BackingSource.Readthru.Providers != null && manager.CacheSettings.CacheSettings.BackingSource.Readthru.Providers.Count() > 0)
                {
                    foreach (var provider in manager.CacheSettings.CacheSettings.BackingSource.Readthru.Providers)
                    {
                        if (provider != null)
                            ReadThruProviders.Add(provider.ProviderName);
                    }
                }
                if (manager.CacheSettings.CacheSettings.BackingSource.Writethru.Providers != null && manager.CacheSettings.CacheSettings.BackingSource.Writethru.Providers.Count() > 0)
                {
                    foreach (var provider in manager.CacheSettings.CacheSettings.BackingSource.Writethru.Providers)
                    {
                        if (provider != null)
                            WriteThruProviders.Add(provider.ProviderName);
                    }
                }
            }
        }

        public ActionResult OnPost()
        {
            // The form order of "servers" sets the priority: the first server gets key and
            // priority 0.
            var assignedServers = (IList<string>)Request.Form["servers"];
            // The manager, connection and client configuration are fetched again here because
            // nothing from the GET request is kept on the page model.
            var manager = SessionCacheManager.GetCacheManager(ConfigId) as ClusterCacheManager;
            var node = manager.GetConnection(ClientNodeIp);
            // This configuration object is edited in place below; no change reaches the node until
            // ApplyClientNodeConfiguration is called.
            var clientConfig = manager.GetClientConfiguration(node);
            // The indexer throws if the cache entry has vanished from the client config since the
            // page was loaded.
            var cacheConfig = clientConfig.CacheConfigurationsMap[manager.CacheName.ToLower()];

            // ServerPort and the connection settings are written back to the node configuration.
            clientConfig.NodeConfiguration.ServerPort = ServerPort;
            clientConfig.NodeConfiguration.ConnectionTimeout = ConnectionTimeout;
            clientConfig.NodeConfiguration.ConnectionRetries = ConnectionRetries;
            clientConfig.NodeConfiguration.RetryInterval = RetryInterval;
            clientConfig.NodeConfiguration.RequestTimeout = ClientRequestTimeout;
            cacheConfig.LoadBalance = EnableClientLoadBalancing;
            cacheConfig.DefaultReadThruProvider = ReadThruProvider;
            cacheConfig.DefaultWriteThruProvider = WriteThruProvider;
            cacheConfig.SkipUnavailableClientCache = SkipUnavailableClientCache;
            cacheConfig.RetryL1ConnectionInterval = RetryL1ConnectionInterval;

            // The priority list is rebuilt from scratch; servers left out of the form are dropped,
            // and an empty post leaves no servers.
            cacheConfig.ServersPriorityList = new Dictionary<int, CacheServer>();
            // For example, servers posted as ["A", "B"] give {0: A with priority 0, 1: B with
            // priority 1}, so the dictionary key always equals the priority.
            for (int i = 0; i < assignedServers.Count; i++)
            {
                CacheServer cacheServer = new CacheServer();
                cacheServer.ServerName = assignedServers[i];
                cacheServer.Priority = i;
                cacheConfig.ServersPriorityList.Add(i, cacheServer);
            }        
            // Sends the whole edited client configuration to the node in one call, with no way to
            // cancel it.
            manager.ApplyClientNodeConfiguration(clientConfig, node, ClientNodeIp, System.Threading.CancellationToken.None);

            // ClientCacheConfigId comes back through binding from the value OnGet set; it is null
            // when the server cache defines no client cache.
            return RedirectToPage("./details", new { configId = ConfigId, Cacheid = ClientCacheConfigId });
        }
    }
}
