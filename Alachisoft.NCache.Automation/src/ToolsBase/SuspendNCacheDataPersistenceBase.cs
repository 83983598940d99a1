/*
 * Implements the Suspend-NCacheDataPersistence PowerShell cmdlet, which calls PausePersistence on
 * every node that runs a given persistence-store cache. BeginProcessing prepares output and calls
 * PausePersistence. That method checks the cache name and fixes the port, then probes the listed
 * servers one after another until one reports the cache running. That server's configured topology
 * chooses the targets: only that server for a local cache, otherwise the active nodes it returns.
 * Every target is contacted separately, each failure is printed under its node, and any failure
 * ends the run in an exception that BeginProcessing reports as an error.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using System.Management.Automation;
using System;
using Alachisoft.NCache.Management;
using System.Collections;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Tools.Common;
using System.Linq.Expressions;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsLifecycle.Suspend, "NCacheDataPersistence")]
    public class SuspendNCacheDataPersistenceBase : SuspendNCacheDataPersistenceParameters, IConfiguration
    {
        private static IOutputConsole logProvider;
        /// <summary>
        /// Replaced by each server probed and each node contacted, so after a run both reflect the
        /// last one reached.
        /// </summary>
        private CacheServerConfig config;
        private ICacheServer cacheServer;

        /// <summary>
        /// Carries the port fixed in PausePersistence; each later connection to a server or node
        /// copies this Port, so that step has to run before them.
        /// </summary>
        NCacheRPCService NCache = new NCacheRPCService("");

        /// <summary>
        /// Initialize all command line parameters passed from args array
        /// </summary>
        /// <param name="args">Command line parameter array</param>
        public void InitializeCommandLinePrameters(String[] args)
        {

            // this is read-only in a class and cannot go by ref, so the by-ref parser receives a
            // local copy of the reference.
            Object obj = this;
            CommandLineArgumentParser.CommandLineParser(ref obj, args);

            logProvider = new CommandLineOutputConsole();
            OutputProvider.WriteLine("Done");
        }

        /// <summary>
        /// Validate all parameters that are passed to the tool by user.
        /// </summary>
        /// <returns></returns>
        public bool ValidateParameters()
        {

            //[Required Validation ]
            if (string.IsNullOrEmpty(CacheName))
            {
                // The cache name is the only required value; Servers and Port get defaults inside
                // PausePersistence.
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            // Printed only once the check passes, so a missing cache name shows only the error.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;

        }

        /// <summary>
        /// Returns without action on invalid parameters; throws if a reachable server lacks the
        /// cache, the cache is not a persistence store, no probed server runs it, or any node
        /// fails.
        /// </summary>
        public void PausePersistence()
        {
            bool result = true;

            if (!ValidateParameters())
            {
                return;
            }

            OutputProvider.WriteLine("Suspending persistence on cache '" + CacheName + "'." + Environment.NewLine);

            // Port -1 means not given and any other value is taken as is; when not given, the TCP
            // port of CacheConfigManager is used if UseTcp is true, the HTTP port if false.
            if (Port != -1)
            {
                NCache.Port = Port;
            }
            if (Port == -1)
            {
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }

            ArrayList servers = null;

            // Without Servers, the list contains only the server name of a service created with an
            // empty name; with it, ToolsUtil.GetServers parses the string.
            if (string.IsNullOrEmpty(Servers))
            {
                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                servers = new ArrayList();
                NCacheRPCService rpcNCache = new NCacheRPCService("");
                servers.Add(rpcNCache.ServerName);
            }
            else
            {
                servers = ToolsUtil.GetServers(Servers);
            }

            ArrayList activeNodes = new ArrayList();

            bool isCacheRunning = false;


            // Probing runs in list order and ends at the first server that runs the cache.
            // Connection errors just skip that server, while a reachable server without the cache,
            // or with a non-persistence store, stops the run with an exception.
            foreach (object server in servers)
            {

                NCacheRPCService ncacheService = new NCacheRPCService(server.ToString());
                ncacheService.Port = NCache.Port;
                try
                {
                    // The connection attempt waits up to 30 seconds.
                    cacheServer = ncacheService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Exception)
                {
                    continue;
                }

                if (cacheServer!=null)
                {
                    config = cacheServer.GetNewConfiguration(CacheName);

                    if (config == null)
                    {
                        throw new Exception("Specified cache is not registered on the server " + ncacheService.ServerName);
                    }
                    if (!config.Store.Equals("distributed-cache-persistence"))
                        throw new Exception("Specified cache is not a persistence cache. This command is only valid for " + ToolsUtil.GetStoreDisplayName("distributed-cache-persistence", "").ToLower() + ".");
                    if (cacheServer.IsRunning(CacheName))
                    {
                        isCacheRunning = true;
                        // Case is ignored when matching the topology. A local cache is on a single
                        // server, so that server is the only target; the 0 port in its Address is
                        // unused, since only IpAddress is read afterwards.
                        bool isLocal = config.CacheSettings.CacheTopology.Topology.Equals("local-cache", StringComparison.OrdinalIgnoreCase);
                        if (isLocal)
                        {
                            activeNodes.Add(new Address(ncacheService.ServerName, 0));
                            break;
                        }
                        else
                        {
                            activeNodes = cacheServer.GetActiveNodes(CacheName);
                            break;
                        }
                    }
                }
            }



            // Every node is reached through a fresh connection on the shared port; an error is
            // printed beneath the node's address and clears result, yet the loop continues with
            // the other nodes.
            if (activeNodes != null && activeNodes.Count > 0)
            {
                foreach (Address node in activeNodes)
                {

                    NCacheRPCService ncacheService = new NCacheRPCService(node.IpAddress.ToString());
                    ncacheService.Port = NCache.Port;
                    try
                    {
                        cacheServer = ncacheService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                        cacheServer.PausePersistence(CacheName);
                        OutputProvider.WriteLine("- " + node.IpAddress + ": Successfully completed.");

                    }
                    catch (Exception ex)
                    {
                        result = false;
                        OutputProvider.WriteLine("- " + node.IpAddress + ": ");
                        OutputProvider.WriteErrorLine(ex.Message);
                    }

                }
            }
            else if (!isCacheRunning)
            {
                // Thrown when none of the probed servers had the cache running, which also covers
                // every connection failing.
                throw new Exception("'" + CacheName + "' is not running on any server.This command is only valid for runnning cache.");

            }

            OutputProvider.WriteLine("");

            // Any single node failure makes the run end in an exception, after all per-node
            // results are printed.
            if (result)

                OutputProvider.WriteLine("Operation succesfully completed on all nodes." + Environment.NewLine);
            else

                throw new Exception("Operation could not be succesfully completed on all nodes." + Environment.NewLine);
        }

        /// <summary>
        /// Hooking the resolver first routes failed assembly loads to AssemblyResolver.GetAssembly.
        /// OutputProvider is set before PausePersistence because validation and progress messages
        /// go through it. Exceptions are reported as errors instead of being rethrown.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Suspend-NCacheDataPersistence";
                PausePersistence();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

    }
}
