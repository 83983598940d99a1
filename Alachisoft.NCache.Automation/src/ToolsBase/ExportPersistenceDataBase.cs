/*
 * Implements the Export-NCacheNoSQLData cmdlet, which asks a cache server to write a NoSQL
 * Database cache's persisted data to a path and then reports the job's progress. BeginProcessing
 * hooks Ctrl+C and sets up PowerShell output. ProcessRecord then calls ExportData, which validates
 * parameters, resolves the port, and picks the first server that answers and passes the
 * write-access check. ExportData then confirms the cache kind and starts the export. The chosen
 * server stays in the cacheServer field, so ProcessRecord can poll it for the job percentage, stop
 * the job when stopProgressBar is set, and dispose it at the end.
 */
using Alachisoft.NCache.Automation.ToolsOutput;
using System;
using System.IO;
using System.Management.Automation;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using System.Collections;
using System.Security;
using System.Threading;
using System.Xml.Serialization;
using System.Runtime;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common.DataPersistence;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet("Export", "NCacheNoSQLData")]
    public class ExportPersistenceDataBase : ExportPersistenceDataParameters, IConfiguration
    {
        /// <summary>
        /// Default connection whose Port, once resolved, is copied to every per-server connection;
        /// its own server is not contacted in this class.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        private static IOutputConsole logProvider;
        /// <summary>
        /// Both stay empty unless UNCPathCredentials is supplied, and are passed unchanged to the
        /// write-access check and the export call.
        /// </summary>
        private string _userName = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Name of the server that passed the write-access check; used only in the start, stop and
        /// completion messages.
        /// </summary>
        string operationServerName = string.Empty;

        CacheServerConfig config;
        ICacheServer cacheServer;
        CSVConfig csvConfig;
        /// <summary>
        /// Set by ClosePowershell on Ctrl+C and read once per polling round in ProcessRecord.
        /// </summary>
        private bool stopProgressBar;

        /// <summary>
        /// Copies command-line arguments onto this object's parameter properties; the object is
        /// passed by ref because the parser takes an object reference.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
            logProvider = new CommandLineOutputConsole();
            OutputProvider.WriteLine("Done");
        }

        /// <summary>
        /// Checks only that the cache name and path are non-empty, then prints the logo; on failure
        /// it writes an error and returns false so callers stop without throwing.
        /// </summary>
        public bool ValidateParameters()
        {
            if (String.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            if (String.IsNullOrEmpty(UNCPath))
            {
                OutputProvider.WriteErrorLine("Error: File Path not specified.");
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, "Export-NCacheNoSQLData");

            return true;
        }
        /// <summary>
        /// Returns false when validation fails or no server could be used. Throws when the first
        /// usable server reports the cache as missing, local-cache or not a NoSQL Database cache.
        /// </summary>
        public bool ExportData()
        {
            ArrayList nodes = null;
            if (!ValidateParameters())
            {
                return false;
            }

            if (UNCPathCredentials != null)
            {
                _userName = UNCPathCredentials.UserName;
                _password = UNCPathCredentials.GetNetworkCredential().Password;
            }

            // Port -1 means not given: the default TCP port is used when UseTcp is set, otherwise
            // the HTTP port. For example, Port 1234 is kept, while Port -1 with UseTcp true
            // becomes CacheConfigManager.NCacheTcpPort.
            if (Port != -1)
                NCache.Port = Port;
            if (Port == -1)
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;


            // With no server list, the list holds the single name reported by a service object
            // created with no server name.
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

            // Only CSV needs delimiter settings: rows end in Unix line breaks, columns are split
            // by commas and text is quoted with single quotes. For any other format csvConfig
            // stays null when handed to the export.
            if (Format.Equals(EXIMFormat.CSV))
            {
                csvConfig = new CSVConfig();
                csvConfig.RowDelimeter = Alachisoft.NCache.Common.Enum.Delimeter.LineBreakUnix;
                csvConfig.ColumnDelimeter = Alachisoft.NCache.Common.Enum.Delimeter.Comma;
                csvConfig.TextQualifier = "'";
            }
            int unavailableNodesCount = 0;
            foreach (string server in nodes)
            {
                // Each server gets its own connection, which reuses the resolved port and waits up
                // to 30 seconds.
                NCacheRPCService cache = new NCacheRPCService(server);
                cache.Port = NCache.Port;

                try
                {
                    cacheServer = cache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Exception e)
                {
                    WriteVerbose(String.Format("NCache service could not be contacted on server.Due to: {0}", e));
                    // Unreachable servers are counted in unavailableNodesCount, as are
                    // write-access failures.
                    unavailableNodesCount++;
                    continue;
                }
                try
                {
                    cacheServer.ValidateWriteAccess(_userName, _password, UNCPath);
                    operationServerName = cache.ServerName;
                }
                catch (Exception Ex)
                {
                    OutputProvider.WriteErrorLine("Could not complete operation on " + cache.ServerName +
                        " because of the following error: " + Ex.Message);
                    unavailableNodesCount++;
                    continue;

                }
                // The first server that connects and passes the write-access check decides the
                // outcome. The cache checks below either throw or leave the loop with break, so
                // later servers are not tried.
                if (cacheServer != null)
                {
                    config = cacheServer.GetNewConfiguration(CacheName);
                    if (config == null)
                    {
                        throw new Exception("Specified cache is not registered on the given server.");
                    }
                    if (config.CacheSettings.CacheTopology.Topology.Equals("local-cache", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Export is not supported for local-cache topology.");
                    }
                    if (!config.Store.Equals("nosql-database"))
                    {
                        throw new Exception("Specified cache is not a 'NoSQL Database' cache. This command is only valid for NoSQL Database cache.");
                    }
                    break;
                }
            }

            // cacheServer is still null only when no connection attempt succeeded.
            if (cacheServer == null)
            {
                throw new Exception("NCache service could not be contacted on specified servers.");
            }
            // Every server was unreachable or failed the write-access check. Those errors are already
            // reported, so the method returns quietly.
            if (nodes.Count == unavailableNodesCount)
            {
                return false;
            }
            // The configuration is read again from the chosen server, so its data persistence
            // settings go with the export request.
            config = cacheServer.GetNewConfiguration(CacheName);
            CacheDataPersistence dataPersistence = config.CacheSettings.DataPersistence;
            cacheServer.ExportPersistenceData(_userName, _password, CacheName, dataPersistence, UNCPath, Format, csvConfig);
            return true;
        }

        /// <summary>
        /// Returns early without further messages when ExportData returns false. Any exception is
        /// written as an error line, and the server connection is disposed on every path.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (!ExportData())
                    return;

                OutputProvider.WriteLine("Export operation of '" + CacheName + "' on server '" + operationServerName + "' started at " + DateTime.Now.ToString("HH:mm:ss tt"));
                ProgressRecord record = new ProgressRecord(1, "Exporting", "Progress:");

                // Polls the server every 5 seconds, replacing i with the reported percentage, so
                // the loop ends once that reaches 100 or more. For example, readings of 40, 85 and
                // 100 give three progress updates followed by the completion message.
                for (int i = 0; i < 100;)
                {
                    // A Ctrl+C seen between polls stops the server-side job and returns; the
                    // finally block still disposes the connection.
                    if (stopProgressBar)
                    {
                        cacheServer.StopMigrationJob(CacheName);
                        OutputProvider.WriteLine("Export operation of '" + CacheName + "' on server '" + operationServerName + "' stopped at " + DateTime.Now.ToString("HH:mm:ss tt"));
                        return;
                    }
                    i = cacheServer.GetMigrationJobPercentage(CacheName).Percentage;

                    record.PercentComplete = i;
                    record.StatusDescription = i.ToString() + "%";

                    WriteProgress(record);
                    System.Threading.Thread.Sleep(5000);
                }
                OutputProvider.WriteLine("Export operation of '" + CacheName + "' on server '" + operationServerName + "' completed at " + DateTime.Now.ToString("HH:mm:ss tt"));
            }
            catch (Exception exc)
            {
                OutputProvider.WriteErrorLine("Error: {0}", exc.Message);
            }
            finally
            {
                if (cacheServer != null)
                    cacheServer.Dispose();
            }
        }

        /// <summary>
        /// Only sets the flag; the polling loop acts on it at its next round, up to 5 seconds
        /// later.
        /// </summary>
        public void ClosePowershell(object sender, ConsoleCancelEventArgs args)
        {
            stopProgressBar = true;
        }

        /// <summary>
        /// Registers the Ctrl+C handler and the PowerShell output console before ProcessRecord
        /// runs, so both are ready when ExportData starts.
        /// </summary>
        protected override void BeginProcessing()
        {
            Console.CancelKeyPress += ClosePowershell;
            OutputProvider = new PowerShellOutputConsole(this);
        }
    }
}
