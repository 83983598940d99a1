using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Management.Automation;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Automation.ToolsOutput;

namespace Alachisoft.NCache.Automation.Util
{
    /// <summary>Helpers the tools share.</summary>
    public static partial class ToolsUtil
    {
        public static void PrintLogo(IOutputConsole output, bool printLogo, string toolName)
        {
            if (!printLogo) return;
            output.WriteLine("{0} Version {1}", toolName, typeof(ToolsUtil).Assembly.GetName().Version);
            output.WriteLine(string.Empty);
        }

        /// <summary>An address, with or without a port ("127.0.0.1", "127.0.0.1:9800", "[::1]:9800"), that is neither "any" nor broadcast.</summary>
        public static bool IsValidIP(string ip)
        {
            return IPEndPoint.TryParse(ip, out IPEndPoint endPoint) && !IPAddress.Any.Equals(endPoint.Address) && !IPAddress.Broadcast.Equals(endPoint.Address);
        }

        /// <summary>False, and says so, when this machine has no install folder with its configuration.</summary>
        public static bool IsNcacheInstalled(IOutputConsole output)
        {
            if (Directory.Exists(Path.Combine(AppUtil.InstallDir, "config"))) return true;
            output.WriteErrorLine("Error: NCache is not installed on this machine (no config folder in " + AppUtil.InstallDir + "; set NCACHE_INSTALL_DIR).");
            return false;
        }

        /// <summary>The servers of the cache as this machine's configuration names them: its deployment's nodes, or this node for a cache without one.</summary>
        public static string GetDeployedServers(string cacheName)
        {
            CacheServerConfig config = CacheConfigManager.GetConfiguredCache(cacheName);
            if (config == null)
                throw new ArgumentException("No server is specified and cache '" + cacheName + "' is not configured on this machine.");
            var nodes = config.CacheDeployment?.Servers?.NodesList;
            return nodes != null && nodes.Count > 0 ? string.Join(",", nodes.Select(n => n.IP)) : ServiceConfiguration.LoadBindToClusterIp().ToString();
        }

        /// <summary>The options as they are: this client connects without TLS, so it has no certificate to present.</summary>
        public static CacheConnectionOptions ApplyClientTlsIdentity(CacheConnectionOptions options)
        {
            if (!string.IsNullOrEmpty(options.TLSCertPath))
                throw new InvalidOperationException("This client connects without TLS; the client certificate '" + options.TLSCertPath + "' cannot be presented.");
            return options;
        }

        /// <summary>Asks the question and reads the answer from the PowerShell host or the console; true for Y.</summary>
        public static bool PromptUser(string message, bool isPowershell, PSCmdlet cmdlet)
        {
            string answer;
            if (isPowershell)
            {
                cmdlet.Host.UI.Write(message);
                answer = cmdlet.Host.UI.ReadLine();
            }
            else
            {
                Console.Write(message);
                answer = Console.ReadLine();
            }
            return string.Equals(answer?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The address this machine's service binds to.</summary>
        public static string GetServiceBindedIP()
        {
            return ServiceConfiguration.LoadBindToClusterIp()?.ToString();
        }

        /// <summary>
        /// Throws when a node of the clustered cache (of the servers given, else of its deployment)
        /// holds another version of its configuration; nothing to compare for a local cache or none.
        /// </summary>
        public static void VerifyClusterConfigurations(CacheServerConfig serverConfig, string cacheName, string[] servers = null)
        {
            if (serverConfig == null || serverConfig.CacheSettings.CacheType != "clustered-cache") return;
            servers ??= serverConfig.CacheDeployment?.Servers?.NodesList.Select(n => n.IP).ToArray() ?? new string[0];
            foreach (string server in servers)
            {
                using (var service = new NCacheRPCService(server))
                using (ICacheServer node = service.GetCacheServer(TimeSpan.FromSeconds(30)))
                {
                    CacheServerConfig config = node.GetNewConfiguration(cacheName);
                    if (config == null || config.ConfigVersion != serverConfig.ConfigVersion)
                        throw new Exception("The configuration of cache '" + cacheName + "' on server " + server + " differs from the other nodes. Make the configuration of all nodes the same first.");
                }
            }
        }

        /// <summary>The comma-separated server names, trimmed, without empty ones.</summary>
        public static System.Collections.ArrayList GetServers(string servers)
        {
            return new System.Collections.ArrayList(servers.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray());
        }

        /// <summary>What a cache of that store (the configuration's store attribute) and topology is called.</summary>
        public static string GetStoreDisplayName(string store, string topology)
        {
            string kind = string.Equals(topology, "local-cache", StringComparison.OrdinalIgnoreCase) ? "Local Cache" : "Distributed Cache";
            if (string.Equals(store, "distributed-lucene", StringComparison.OrdinalIgnoreCase)) return "Distributed Lucene";
            return string.Equals(store, "distributed-cache-persistence", StringComparison.OrdinalIgnoreCase) ? kind + " with Persistence" : kind;
        }

        /// <summary>"true"/"false" in any case, as bool.TryParse reads them.</summary>
        public static bool TryParseBoolean(string value, out bool result)
        {
            return bool.TryParse(value?.Trim(), out result);
        }

        /// <summary>
        /// Registers the changed configuration, applied to the running cache, on every node of its
        /// deployment (the connected node for a cache without one); false, each failure said, when
        /// a node did not take it.
        /// </summary>
        public static bool HotApplyConfigurationOnAllNodes(NCacheRPCService ncache, ICacheServer cacheServer, CacheServerConfig config, string cacheName, byte[] userId, byte[] password, IOutputConsole output)
        {
            var nodes = config.CacheDeployment?.Servers?.NodesList.Select(n => n.IP).ToList();
            if (nodes == null || nodes.Count == 0) nodes = new System.Collections.Generic.List<string> { ncache.ServerName };
            bool applied = true;
            foreach (string node in nodes)
            {
                try
                {
                    if (node == ncache.ServerName)
                    {
                        applied &= cacheServer.RegisterCache(cacheName, config, "", true, userId, password, true);
                        continue;
                    }
                    using (var service = new NCacheRPCService(node) { Port = ncache.Port })
                    using (ICacheServer server = service.GetCacheServer(TimeSpan.FromSeconds(30)))
                        applied &= server.RegisterCache(cacheName, config, "", true, userId, password, true);
                }
                catch (Exception e)
                {
                    output.WriteErrorLine("Error: the configuration could not be applied on " + node + ": " + e.Message);
                    applied = false;
                }
            }
            return applied;
        }

        public static string GetErrorDetail(Exception e)
        {
            return e.InnerException == null ? e.Message : e.Message + " " + e.InnerException.Message;
        }

        /// <summary>Whether a cache of this store (its configuration's store attribute) can have a client cache: a distributed cache, with or without persistence.</summary>
        public static bool isSupportedStoreType(string store)
        {
            return string.IsNullOrEmpty(store) || store.Equals("distributed-cache", StringComparison.OrdinalIgnoreCase)
                || store.Equals("distributed-cache-persistence", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"localhost:port" as "127.0.0.1:port"; any other "host:port" as it is.</summary>
        public static string ToLocalIp(string endpoint)
        {
            int colon = endpoint.LastIndexOf(':');
            string host = endpoint.Substring(0, colon).Trim();
            return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? IPAddress.Loopback + endpoint.Substring(colon) : endpoint;
        }
    }
}
