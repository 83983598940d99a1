/*
 * Implements the Resume-NCacheDataPersistence PowerShell cmdlet, which calls ResumePersistence on
 * every node that runs a given persistence-store cache. BeginProcessing sets up output and calls
 * ResumePersistence. That method validates the cache name and settles the port, then probes the
 * listed servers in turn until one reports the cache running. The topology of that server's
 * configuration decides the targets: for a local cache, that server alone; for any other topology,
 * the active nodes it reports. Each target is contacted on its own connection, failures are
 * printed per node, and any failure ends the run in one exception, which BeginProcessing writes as
 * an error.
 */
using System;
using System.Management.Automation;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Tools.Common;
using System.Collections;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsLifecycle.Resume, "NCacheDataPersistence")]
    public class ResumeNCacheDataPersistenceBase : ResumeNCacheDataPersistenceParameters, IConfiguration
    {
        private static IOutputConsole logProvider;
        /// <summary>
        /// Holds the port settled in ResumePersistence; every later per-server and per-node
        /// connection copies this Port, so that step must come first.
        /// </summary>
        NCacheRPCService NCache = new NCacheRPCService("");
        /// <summary>
        /// Overwritten by each server probed and each node contacted, so after a run these hold
        /// whatever the last one returned.
        /// </summary>
        private CacheServerConfig config;
        private ICacheServer cacheServer;
        /// <summary>
        /// Initialize all command line parameters passed from args array
        /// </summary>
        /// <param name="args">Command line parameter array</param>
        public void InitializeCommandLinePrameters(String[] args)
        {

            // A class cannot pass this by ref, so the parser, which takes its target by ref, gets
            // a local copy of the reference.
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

            //[Required Validation]
            if (string.IsNullOrEmpty(CacheName))
            {
                // Only the cache name is checked; Servers and Port fall back to defaults later in
                // ResumePersistence.
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            // The logo prints only after the check passes, so a missing cache name yields just the
            // error line.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;

        }

        /// <summary>
        /// Returns quietly on invalid parameters; throws when the cache is unregistered on a
        /// reachable server, is not a persistence cache, runs on no probed server, or fails on any
        /// node.
        /// </summary>
        public void ResumePersistence()
        {
            bool result = true;
            if (!ValidateParameters())
            {
                return;
            }

            OutputProvider.WriteLine("Resuming persistence on cache '" + CacheName + "'." + Environment.NewLine);

            // -1 is Port's unset value, and any other number is used as given; when unset, UseTcp
            // picks the TCP port of CacheConfigManager if true, else its HTTP port.
            if (Port != -1)
            {
                NCache.Port = Port;
            }
            if (Port == -1)
            {
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }

            ArrayList servers = null;

            // With no Servers, the list holds only the server name of a service built with an
            // empty name; otherwise ToolsUtil.GetServers parses the string.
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

           

            // Servers are probed in order and the loop stops at the first one running the cache. A
            // server whose connection throws is skipped, but a reachable server lacking the cache,
            // or holding a non-persistence store, aborts the whole run.
            foreach (object server in servers)
            {

                NCacheRPCService ncacheService = new NCacheRPCService(server.ToString());
                ncacheService.Port = NCache.Port;
                try
                {
                    // Waits up to 30 seconds for the connection.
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
                        // Topology is matched ignoring case. A local cache runs on one server, so
                        // only that server is targeted; its Address port of 0 is never read, as
                        // later only IpAddress is used.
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



            // Each node gets its own connection on the shared port; a failure prints under the
            // node's address and clears result, but the remaining nodes are still processed.
            if (activeNodes != null && activeNodes.Count > 0)
            {
                foreach (Address node in activeNodes)
                {

                    NCacheRPCService ncacheService = new NCacheRPCService(node.IpAddress.ToString());
                    ncacheService.Port = NCache.Port;
                    try
                    {

                        cacheServer = ncacheService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                        cacheServer.ResumePersistence(CacheName);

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
                // Reached when no probed server had the cache running, including when every
                // connection failed.
                throw new Exception("'" + CacheName + "' is not running on any server.This command is only valid for runnning cache.");

            }

            OutputProvider.WriteLine("");

            // One failed node turns the whole run into an exception, raised after all per-node
            // lines are printed.
            if (result)

                

                OutputProvider.WriteLine("Operation succesfully completed on all nodes." + Environment.NewLine);

             else


                throw new Exception("Operation could not be succesfully completed on all nodes.");
        }


       /// <summary>
       /// The resolver hook is added first, so assembly loads that fail are passed to
       /// AssemblyResolver.GetAssembly. OutputProvider must be set before PausePersistence runs,
       /// because validation and progress write through it. Exceptions are written as errors, not
       /// rethrown.
       /// </summary>
       protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver.GetAssembly);
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Resume-NCacheDataPersistence";
                ResumePersistence();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

    }
}
