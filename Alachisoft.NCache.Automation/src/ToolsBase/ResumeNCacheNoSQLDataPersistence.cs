/*
 * Implements the Resume-NCacheNoSQLDataPersistence cmdlet, which resumes persistence of a NoSQL
 * Database cache on the nodes where it runs. BeginProcessing sets up output and runs
 * ResumePersistence, turning any exception into an error line. ResumePersistence resolves the port
 * and walks the given servers until one reports the cache running, then takes the target nodes
 * from that server. It then connects to each node in turn, asks it to resume persistence and
 * reports each result. The cacheServer field is overwritten by every connection made along the
 * way.
 */
using Alachisoft.NCache.Automation.ToolsOutput;
using System;

using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Common.Net;
using System.Collections;
using System.Security;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet("Resume", "NCacheNoSQLDataPersistence")]
    public class ResumeNCacheNoSQLDataPersistence : ResumeNCacheNoSQLDataPersistenceParameters, IConfiguration
    {
        /// <summary>
        /// Holds the resolved port, which every later node connection copies.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        private static IOutputConsole logProvider;

        CacheServerConfig config;
        ICacheServer cacheServer;

        /// <summary>
        /// Copies command-line arguments onto this object's parameter properties through the by-ref
        /// object.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
            logProvider = new CommandLineOutputConsole();
            OutputProvider.WriteLine("Done");
        }


        /// <summary>
        /// Only the cache name is checked; false makes ResumePersistence return after the error
        /// line.
        /// </summary>
        public bool ValidateParameters()
        {
            if (String.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, "Resume-NCacheNoSQLDataPersistence");

            return true;
        }
        /// <summary>
        /// Ends with an exception when the cache is not running on any listed server or any node
        /// call failed, so BeginProcessing reports it as an error.
        /// </summary>
        public void ResumePersistence()
        {
            bool success = true;
            if (!ValidateParameters())
            {
                return;
            }
            OutputProvider.WriteLine("Resuming persistence on cache '" + CacheName + "'." + Environment.NewLine);
            // The port is set on this default connection and copied to the per-node connections
            // below.
            if (Port != -1)
                NCache.Port = Port;
            if (Port == -1)
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

            // Without a server list, the default connection is opened directly and outside any
            // try, so a failure here ends the command through BeginProcessing's catch.
            if (String.IsNullOrEmpty(Servers))
                cacheServer = NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);


            System.Collections.ArrayList nodes = null;
            if (String.IsNullOrEmpty(Servers))
            {
                nodes = new System.Collections.ArrayList();
                NCacheRPCService rPCService = new NCacheRPCService("");
                nodes.Add(rPCService.ServerName);
            }
            else
            {
                nodes = ToolsUtil.GetServers(Servers);
            }
            System.Collections.ArrayList nodesToExecute = new System.Collections.ArrayList();

            // Records whether any server reported the cache running; after the loop it separates
            // the case of no targets from the case of a cache not running anywhere.
            bool running = false;
            // Unreachable servers are skipped quietly, and servers where the cache is registered
            // but stopped are passed over. A reachable server where the cache is not registered,
            // or is not a NoSQL Database cache, throws at once.
            foreach (string server in nodes)
            {
                NCacheRPCService nCache = new NCacheRPCService(server);
                nCache.Port = NCache.Port;

                try
                {
                    cacheServer = nCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Exception)
                {
                    continue;
                }

                if (cacheServer != null)
                {
                    config = cacheServer.GetNewConfiguration(CacheName);
                    if (config == null)
                    {
                        throw new Exception("Specified cache is not registered on the server " + nCache.ServerName);
                    }
                    if (!config.Store.Equals("nosql-database"))
                    {
                        throw new Exception("Specified cache is not a 'NoSQL Database' cache. This command is only valid for NoSQL Database cache.");
                    }
                    if (cacheServer.IsRunning(CacheName))
                    {
                        running = true;
                        // A local cache lives only on this server, so just its address is used,
                        // with port 0. For other topologies, this server supplies the list of
                        // active nodes. In both cases the search stops here.
                        if (config.CacheSettings.CacheTopology.Topology.Equals("local-cache", StringComparison.OrdinalIgnoreCase))
                        {
                            nodesToExecute.Add(new Address(nCache.ServerName, 0));
                            break;
                        }
                        else
                        {
                            nodesToExecute = cacheServer.GetActiveNodes(CacheName);
                            break;
                        }
                    }
                }
            }

            // Each target node gets a new connection on the resolved port. A failure is reported
            // under that node's address and marks the run as failed, but the remaining nodes are
            // still tried. For example, three nodes with one failure print two successes and one
            // error, then throw.
            if (nodesToExecute != null && nodesToExecute.Count > 0)
            {
                foreach (Address serverAddress in nodesToExecute)
                {
                    NCacheRPCService nCache = new NCacheRPCService(serverAddress.IpAddress.ToString());
                    nCache.Port = NCache.Port;
                    try
                    {
                        cacheServer = nCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                        cacheServer.ResumePersistence(CacheName);

                        OutputProvider.WriteLine("- " + serverAddress.IpAddress.ToString() + ": Successfully completed.");
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        OutputProvider.WriteLine("- " + serverAddress.IpAddress.ToString() + ": ");
                        OutputProvider.WriteErrorLine((ex.Message ?? ""));
                    }

                }
            }
            else if (!running)
            {
                throw new Exception("'" + CacheName + "' is not running on any server.This command is only valid for runnning cache.");
            }

            OutputProvider.WriteLine("");
            // success stays true only if no node connection or resume call threw.
            if (success)
            {
                OutputProvider.WriteLine("Operation succesfully completed on all nodes." + Environment.NewLine);
            }
            else
            {
                throw new Exception("Operation could not be succesfully completed on all nodes.");
            }
        }
        /// <summary>
        /// Runs the whole operation here, once per invocation, and reports any exception as an
        /// error line instead of rethrowing it.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                OutputProvider = new PowerShellOutputConsole(this);
                ResumePersistence();
            }
            catch (Exception ex)
            {

                this.OutputProvider.WriteErrorLine(ex);
            }
        }

    }
}
