/*
 * Deploys a provider's assembly files to every server of a cache. DeployAssembly reads all files
 * into memory once and asks the named server for the cache's configuration. It then sends the same
 * file set to each node the deployment lists, over the same port. Errors go to the LogErrors
 * callback instead of being thrown: one node's failure is logged and the loop moves on, while a
 * failure before the loop ends the call with a single message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;

namespace Alachisoft.NCache.Tools.Common
{
    /// <summary>Where a tool's operations report their errors.</summary>
    public delegate void LogErrors(string message);

    /// <summary>Operations the tools share.</summary>
    public class ToolOperations
    {
        /// <summary>
        /// Copies the provider file, with the dependent assemblies (a file, or the files of a folder),
        /// into the cache's deploy folder on every node of its deployment (the given server for a
        /// cache without one); each failure goes to <paramref name="logErr"/>.
        /// </summary>
        public static void DeployAssembly(string server, int port, string assemblyPath, string cacheName, string dependentAssemblyPath, string userId, string password, LogErrors logErr)
        {
            List<string> files = new List<string> { assemblyPath };
            // A folder contributes only the files directly inside it. Files are keyed by name
            // alone, so two files with the same name make ToDictionary throw, and the outer catch
            // ends the deploy.
            if (!string.IsNullOrEmpty(dependentAssemblyPath))
                files.AddRange(Directory.Exists(dependentAssemblyPath) ? Directory.GetFiles(dependentAssemblyPath) : new[] { dependentAssemblyPath });

            using (NCacheRPCService ncache = new NCacheRPCService(server))
            {
                // A port of -1 means none was given, so the configured NCache TCP port is used.
                ncache.Port = port != -1 ? port : CacheConfigManager.NCacheTcpPort;
                try
                {
                    Dictionary<string, byte[]> assemblies = files.ToDictionary(file => Path.GetFileName(file), File.ReadAllBytes);
                    CacheServerConfig config;
                    // Credentials are sent, encrypted, only when both are given; otherwise the
                    // overload without credentials is used.
                    using (ICacheServer cacheServer = ncache.GetCacheServer(TimeSpan.FromSeconds(30), true))
                        config = string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password)
                            ? cacheServer.GetNewConfiguration(cacheName)
                            : cacheServer.GetNewConfiguration(cacheName, EncryptionUtil.Encrypt(userId), EncryptionUtil.Encrypt(password));
                    if (config == null)
                        throw new Exception("Specified cache is not registered on the given server.");

                    List<string> nodes = config.CacheDeployment?.Servers?.NodesList.Select(n => n.IP).ToList();
                    // When the configuration lists no nodes, only the server that was asked
                    // receives the files.
                    if (nodes == null || nodes.Count == 0) nodes = new List<string> { ncache.ServerName };
                    foreach (string node in nodes)
                    {
                        try
                        {
                            // Each node gets its own connection on the port chosen above, and the
                            // using blocks close it even when the copy throws.
                            using (NCacheRPCService nodeService = new NCacheRPCService(node) { Port = ncache.Port })
                            using (ICacheServer cacheServer = nodeService.GetCacheServer(TimeSpan.FromSeconds(30), true))
                                cacheServer.CopyAssemblies(cacheName, assemblies);
                        }
                        catch (Exception e)
                        {
                            // Logged per node so that the remaining nodes are still attempted.
                            logErr("Failed to deploy assembly on server '" + node + "'. " + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached when reading the files or fetching the configuration fails, so no
                    // node was attempted.
                    logErr("Could not deploy assembly " + Path.GetFileName(assemblyPath) + ". " + e.Message);
                }
            }
        }
    }
}
