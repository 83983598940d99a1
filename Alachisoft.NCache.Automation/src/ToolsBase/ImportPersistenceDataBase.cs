/*
 * Imports data from a file path into a cache whose store is a NoSQL database, run as a PowerShell
 * cmdlet. ImportData checks the parameters and works out the port and server list. It then tries
 * each server in turn until one connects and grants read access to the path, checks that server's
 * cache configuration and starts the import there. ProcessRecord then polls the migration job's
 * percentage every five seconds until it reaches 100, or until the cancel handler hooked in
 * BeginProcessing sets stopProgressBar, in which case it stops the job. The cacheServer field
 * carries the chosen connection between these steps and is disposed when ProcessRecord ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Tools.Common;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsData.Import, "NCacheNoSQLData")]
    public class ImportPersistenceDataBase : ImportPersistenceDataParameters,  IConfiguration
    {
        /// <summary>
        /// Created with an empty server name, this instance only resolves the port, which is then
        /// copied to each per-server service.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        private string _userName = string.Empty;
        private string _password = string.Empty;
        private static IOutputConsole logProvider;
        private CacheServerConfig config;
        private ICacheServer cacheServer;
        private string operationServerName = string.Empty;
        private CSVConfig csvConfig;
        private bool stopProgressBar = false;
        /// <summary>
        /// Returned by the server's read-access check and passed unchanged to
        /// ImportPersistenceData.
        /// </summary>
        private EXIMFormat _format;
        /// <summary>
        /// Stays null unless the cache configuration has encryption enabled.
        /// </summary>
        private EncryptionConfiguration cacheEncryptionConfig;
        /// <summary>
        /// Initialize command line parameter
        /// </summary>

        public void InitializeCommandLinePrameters(string[] args)
        {
            object selectedCmdLetObj = this;
            // The parser takes its target by ref, so the cmdlet is first held in an object local.
            CommandLineArgumentParser.CommandLineParser(ref selectedCmdLetObj, args);
            logProvider = new CommandLineOutputConsole();
            OutputProvider.WriteLine("Done");

        }

        /// <summary>
        /// Validate user parameters
        /// </summary>
        public bool ValidateParameters()
        {

            //check if all inputs are correctly specified.
            if (string.IsNullOrEmpty(this.CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            //check if Data File Path is correctly specified.
            if (string.IsNullOrEmpty(this.UNCPath))
            {
                OutputProvider.WriteErrorLine("Error: File Path not specified.");
                return false;
            }


            // The logo is printed only after both required values are present.
            ToolsUtil.PrintLogo(OutputProvider, this.printLogo, "Import-NCacheNoSQLData");
            return true;
        }

        /// <summary>
        ///  Import data.
        /// </summary>
        public bool ImportData()
        {
            ArrayList servers = null;
            if (!ValidateParameters())
            {
                return false;
            }

            if (this.UNCPathCredentials != null)
            {
                _userName = this.UNCPathCredentials.UserName;
                // GetNetworkCredential exposes the plain-text password held in the supplied
                // credential.
                _password = this.UNCPathCredentials.GetNetworkCredential().Password;
            }

            // A value of -1 means no port was given; then the default TCP or HTTP port is picked
            // according to UseTcp.
            if (Port != -1)
            {
                this.NCache.Port = Port;
            }
            if (Port == -1)
            {
                this.NCache.Port = this.NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }

            if (String.IsNullOrEmpty(this.Servers))
            {
                // With no servers given, the list holds just the ServerName of a service created
                // with an empty name.
                servers = new ArrayList();
                NCacheRPCService service = new NCacheRPCService("");
                servers.Add(service.ServerName);
            }
            else
            {
                servers = ToolsUtil.GetServers(this.Servers);
            }

            // CSV settings are fixed here: newline between rows, comma between columns, and a
            // single quote as text qualifier.
            csvConfig = new CSVConfig();
            csvConfig.RowDelimeter = Delimeter.NewLine;
            csvConfig.ColumnDelimeter = Delimeter.Comma;
            csvConfig.TextQualifier = "'";

            // Counts servers skipped for a connection or access failure; when it equals
            // servers.Count, no server was usable.
            int FailedServeCount = 0;
            foreach (object server in servers)
            {
                NCacheRPCService ncacheservice = new NCacheRPCService(server.ToString());
                ncacheservice.Port = this.NCache.Port;
                try
                {
                    // Each connection attempt waits up to 30 seconds.
                    cacheServer = ncacheservice.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                }
                catch (Exception ex)
                {
                    // A connection failure is written only as verbose output and is counted in
                    // FailedServeCount.
                    base.WriteVerbose(string.Format("NCache service could not be contacted on server.Due to: {0}", ex));
                    FailedServeCount++;
                    continue;
                }

                try
                {
                    // The server checks it can read the path with the given credentials and
                    // reports the data format; the server's name is kept for the progress
                    // messages.
                    _format = cacheServer.ValidateReadAccess(_userName, _password, UNCPath);
                    operationServerName = ncacheservice.ServerName;
                }
                catch (Exception ex)
                {
                    OutputProvider.WriteErrorLine("Could not complete operation on " + ncacheservice.ServerName + " because of the following error: " + ex.Message);
                    FailedServeCount++;
                    continue;
                }


                // Failures from here on throw rather than continue, so a bad configuration on the
                // first reachable server ends the whole import; ProcessRecord catches the
                // exception.
                if (cacheServer != null)
                {
                    config = cacheServer.GetNewConfiguration(this.CacheName);

                    if (config == null)
                    {
                        throw new Exception("Specified cache is not registered on the given server.");
                    }

                    // Topology is compared case-insensitively, while the store name on the next
                    // check must match exactly.
                    if (config.CacheSettings.CacheTopology.Topology.Equals("local-cache", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Import is not supported for local-cache topology.");
                    }

                    if (!config.Store.Equals("nosql-database"))
                    {
                        throw new Exception("Specified cache is not a \'NoSQL Database\' cache. This command is only valid for NoSQL Database cache.");
                    }
                    if (cacheServer.IsRunning(this.CacheName))
                    {
                        throw new Exception(this.CacheName + " is running on " + cacheServer.GetClusterIP() + ". Stop the cache first and try again.");
                    }
                    if (config.CacheSettings.Encryption != null && config.CacheSettings.Encryption.Enabled)
                    {
                        // The key and provider are nested under an "encryption" entry, the shape
                        // passed to EncryptionConfiguration.
                        IDictionary<string, string> enc = new Dictionary<string, string>();
                        enc.Add("key", config.CacheSettings.Encryption.Key);
                        enc.Add("provider", config.CacheSettings.Encryption.Provider);
                        IDictionary<string, IDictionary> mainDic = new Dictionary<string, IDictionary>();
                        mainDic.Add("encryption", (IDictionary)enc);
                        this.cacheEncryptionConfig = new EncryptionConfiguration(this.CacheName, (IDictionary)mainDic);
                    }
                    // Only the first server that passes the connection and access checks is used.
                    break;
                }
            }
            // If every connection failed, cacheServer is still null and this throws. If, say, one
            // of two servers connected but failed the access check and the other failed to
            // connect, cacheServer is non-null, FailedServeCount is 2, and the method returns
            // false.
            if (cacheServer == null)
            {
                throw new Exception("NCache service could not be contacted on specified servers.");
            }
            else if (servers.Count == FailedServeCount)
            {
                return false;
            }

            // The cache's own persistence settings go to the server together with the path, format
            // and CSV settings.
            CacheDataPersistence dp = config.CacheSettings.DataPersistence;
            cacheServer.ImportPersistenceData(this.cacheEncryptionConfig, _userName, _password, this.CacheName, dp, this.UNCPath, _format, csvConfig);
            
            return true;
        }

        /// <summary>
        ///  Processes record.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                // False means validation or every server failed; the reason has already been
                // written out.
                if (!ImportData())
                    return;

                OutputProvider.WriteLine("Import operation of \'" + this.CacheName + "\' on server \'" + operationServerName + "\' started at " + System.DateTime.Now.ToString("HH:mm:ss tt"));

                ProgressRecord pr = new ProgressRecord(1, "Importing", "Progress:");
                // i is not incremented; it takes the server-reported percentage, so the loop ends
                // once the job reports 100 or more.
                for (int i = 0; i < 100;)
                {
                    /*Check whether powershell is clode or not. In case of powershell close, stop the job and exit*/
                    if (stopProgressBar)
                    {
                        cacheServer.StopMigrationJob(this.CacheName);
                        OutputProvider.WriteLine("Import operation of \'" + this.CacheName + "\' on server \'" + operationServerName + "\' stopped at " + System.DateTime.Now.ToString("HH:mm:ss tt"));
                        return;
                    }
                    // With encryption off, cacheEncryptionConfig from ImportData stays null when
                    // the import is started.
                    i = cacheServer.GetMigrationJobPercentage(this.CacheName).Percentage;
                    pr.PercentComplete = i;
                    pr.StatusDescription = i.ToString() + "%";
                    WriteProgress(pr);
                    // Because of the five-second sleep, a cancel request is noticed only at the
                    // next pass, up to five seconds later.
                    System.Threading.Thread.Sleep(5000);

                }
                OutputProvider.WriteLine("Import operation of \'" + this.CacheName + "\' on server \'" + operationServerName + "\' completed at " + System.DateTime.Now.ToString("HH:mm:ss tt"));
                return;
            }
            catch (Exception e)
            {
                // Any exception, including the configuration checks in ImportData, is reported
                // only by its message.
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
                return;
            }
            finally
            {
                // Disposes whichever server connection was made last, even when the import failed
                // or was stopped.
                if (cacheServer != null)
                    cacheServer.Dispose();
            }
        }

        /// <summary>
        /// Event Handler to stop progress bar on powershell close
        /// </summary>
        public void ClosePowershell(object sender, ConsoleCancelEventArgs args)
        {
            // The polling loop in ProcessRecord reads this flag on each pass.
            stopProgressBar = true;          
        }

        /// <summary>
        /// First Method to be trigger when this cmdlet is called.
        /// </summary>
        protected override void BeginProcessing()
        {
            // hook powershell close event
            Console.CancelKeyPress += new ConsoleCancelEventHandler(this.ClosePowershell);

            // Replaces the output provider so that messages are written through this cmdlet.
            OutputProvider = new PowerShellOutputConsole(this);
        }
    }
}
