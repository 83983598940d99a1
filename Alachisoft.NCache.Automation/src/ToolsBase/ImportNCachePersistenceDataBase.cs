/*
 * Implements a PowerShell cmdlet that starts an import of persisted cache data from a shared path
 * into a stopped persistence cache and reports its progress. BeginProcessing hooks assembly
 * resolution and Ctrl+C. ImportData picks the first usable server, validates the cache and read
 * access, builds CSV and encryption settings, and starts the import. ProcessRecord then polls the
 * migration job every 5 seconds until it reaches 100 percent or Ctrl+C sets stopProgressBar, and
 * it always disposes the connection. ImportData and ProcessRecord share the fields cacheServer,
 * config, operationServerName, _format and csvConfig.
 */
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.DataPersistence;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;
using System.Threading;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet("Import", "NCachePersistenceData")]
    public class ImportNCachePersistenceDataBase : ImportNCachePersistenceDataParameters, IConfiguration
    {
        #region [IConfiguration Variables]
        /// <summary>
        /// Static, so one instance's command-line setup sets it for all instances.
        /// </summary>
        private static IOutputConsole logProvider;
        #endregion

        /// <summary>
        /// Created with an empty server name. It mainly carries the port chosen in ImportData,
        /// which is copied onto each per-server service.
        /// </summary>
        private NCacheRPCService NCache = new NCacheRPCService("");
        private string _userName = string.Empty;
        private string _password = string.Empty;
        private CacheServerConfig config;
        private ICacheServer cacheServer;

        #region [IConfiguration Implementation]
        /// <summary>
        /// Copies raw arguments into parameter properties and then writes through OutputProvider,
        /// which must already be set.
        /// </summary>
        public void InitializeCommandLinePrameters(String[] args)
        {
            var curObject = (dynamic)this;
            Tools.Common.CommandLineArgumentParser.CommandLineParser(ref curObject, args);
            logProvider = new CommandLineOutputConsole();
            OutputProvider.WriteLine("Done");
        }
        #endregion

        #region[Validation]
        /// <summary>
        /// The logo is printed only after both required parameters pass.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }
            if (string.IsNullOrEmpty(UNCPath))
            {
                OutputProvider.WriteErrorLine("Error: File Path not specified.");
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, "Import-NCachePersistenceData");
            return true;
        }
        #endregion

        #region[Import]
        public bool ImportData()
        {

            ArrayList serversList = null;

            if (!ValidateParameters())
                return false;


            // Credentials are optional; without them both values stay empty strings and are still
            // encrypted and sent.
            if (UNCPathCredentials != null)
            {
                _userName = UNCPathCredentials.UserName;
                _password = UNCPathCredentials.GetNetworkCredential().Password;
            }

            //default tcp port if port not defined

            if (Port != -1)
            {
                NCache.Port = Port;
            }
            else
            {
                // A Port value of -1 means no port was given, so the TCP or HTTP default is chosen
                // according to UseTcp.
                NCache.Port = NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
            }

            // Without a server list, the only candidate is the ServerName of an NCacheRPCService
            // created with an empty name.
            if (string.IsNullOrEmpty(Servers))
            {
                serversList = new ArrayList();
                var localService = new NCacheRPCService("");
                serversList.Add(localService.ServerName);
            }
            else
            {
                serversList = ToolsUtil.GetServers(Servers);
            }

            // The CSV layout is fixed: new-line rows, two-line-break columns and a single-quote
            // text qualifier, passed unchanged to the server.
            csvConfig = new CSVConfig();
            csvConfig.RowDelimeter = Delimeter.NewLine;
            csvConfig.ColumnDelimeter = Delimeter.TwoLineBreaks;
            csvConfig.TextQualifier = "'";
            var operationFailedCount = 0;
            // Tries each server in turn and stops at the first that answers, grants read access to
            // the folder and has the cache registered. A server that cannot be contacted, or is
            // contacted but rejects access, counts as a failure.
            foreach (string server in serversList)
            {
                // Each per-server service uses the port chosen above.
                NCacheRPCService cacheService = new NCacheRPCService(server);
                cacheService.Port = NCache.Port;
                try
                {
                    cacheServer = cacheService.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);
                }
                catch (Exception e)
                {
                    WriteVerbose($"NCache service could not be contacted on server.Due to: {e}");
                    operationFailedCount++;
                    continue;
                }
                try
                {
                    // The server reports the file format it found, and this server's name is kept
                    // for the progress messages.
                    _format = cacheServer.ValidateReadAccess(EncryptionUtil.Encrypt(_userName), EncryptionUtil.Encrypt(_password), UNCPath);
                    operationServerName = cacheService.ServerName;
                }
                catch (Exception e)
                {
                    OutputProvider.WriteErrorLine($"Could not complete operation on {cacheService.ServerName} because of the following error: {e.Message}");
                    operationFailedCount++;
                    continue;
                }


                // Validation failures throw instead of continuing, so a wrong or running cache
                // ends the search at this server, and ProcessRecord reports the message.
                if (cacheServer != null)
                {
                    config = cacheServer.GetNewConfiguration(CacheName);
                    if (config == null)
                        throw new Exception("Specified cache is not registered on the given server.");

                    if (config.CacheSettings.CacheTopology.Topology.Equals("local-cache", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Import is not supported for local-cache topology.");
                    }

                    if (!config.Store.Equals("distributed-cache-persistence"))
                    {
                        throw new Exception("Specified cache is not peristence cache. This command is only valid for " + ToolsUtil.GetStoreDisplayName("distributed-cache-persistence", "").ToLower() + ".");
                    }
                    if (cacheServer.IsRunning(CacheName))
                    {
                        throw new Exception(CacheName + " is running on " + cacheServer.GetClusterIP() + ". Stop the cache first and try again.");
                    }

                    // Builds the nested dictionary {"encryption": {"key", "provider"}} that
                    // EncryptionConfiguration reads. Without encryption, cacheEncryptionConfig
                    // stays null and null is passed on.
                    if (config.CacheSettings.Encryption != null && config.CacheSettings.Encryption.Enabled)
                    {
                        IDictionary<string, string> collection = new Dictionary<string, string>();
                        collection.Add("key", config.CacheSettings.Encryption.Key);
                        collection.Add("provider", config.CacheSettings.Encryption.Provider);

                        IDictionary<string, IDictionary> encryptionConfig = new Dictionary<string, IDictionary>();
                        encryptionConfig.Add("encryption", (IDictionary)collection);

                        cacheEncryptionConfig = new EncryptionConfiguration(CacheName, (IDictionary)encryptionConfig);
                    }
                    break;
                }

            }

            // cacheServer keeps the last handle assigned in the loop, so it is null here only when
            // no server returned one.
            if (cacheServer == null)
                throw new Exception("NCache service could not be contacted on specified servers.");

            // Aborts when every server in the list could not be contacted or failed the
            // read-access step.
            if (serversList.Count == operationFailedCount)
            {
                // For example, with two servers where one could not be contacted and the other
                // failed read access, the count is 2 of 2 and nothing is imported.
                return false;
            }

            CacheDataPersistence dataPersistanceOptions = config.CacheSettings.DataPersistence;

            // Starts the import on the chosen server; its progress is polled in ProcessRecord.
            cacheServer.ImportPersistenceData(cacheEncryptionConfig, EncryptionUtil.Encrypt(_userName), EncryptionUtil.Encrypt(_password), CacheName, dataPersistanceOptions, UNCPath, _format, csvConfig);

            return true;
        }
        /// <summary>
        /// Starts polling only after ImportData returns true. Any exception is reported by its
        /// message, and the connection is disposed in every case.
        /// </summary>
        protected override void ProcessRecord()
        {
            try
            {
                if (!ImportData())
                    return;

                OutputProvider.WriteLine($"Import operation of '{CacheName}' on server '{operationServerName}' started at " + DateTime.Now.ToString("HH:mm:ss tt"));
                ProgressBarResult result = new ProgressBarResult();
                ProgressRecord seedJobProgress = new ProgressRecord(1, "Importing", "Progress:");
                int jobPercentage = 0;
                while (jobPercentage < 100)
                {
                    // Set by the Ctrl+C handler. The remote job is stopped before returning, and
                    // finally disposes the connection.
                    if (stopProgressBar)
                    {
                        cacheServer.StopMigrationJob(CacheName);
                        OutputProvider.WriteLine($"Import operation of '{CacheName}' on server '{operationServerName}' stopped at " + DateTime.Now.ToString("HH:mm:ss tt"));
                        return;
                    }
                    // The first value is shown immediately, and each later value appears about 5
                    // seconds after the previous one.
                    jobPercentage = cacheServer.GetMigrationJobPercentage(CacheName).Percentage;
                    seedJobProgress.PercentComplete = jobPercentage;
                    seedJobProgress.StatusDescription = jobPercentage.ToString() + "%";
                    WriteProgress(seedJobProgress);
                    Thread.Sleep(5000);
                }
                OutputProvider.WriteLine($"Import operation of '{CacheName}' on server '{operationServerName}' completed at " + DateTime.Now.ToString("HH:mm:ss tt"));

            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
            }
            finally
            {
                if (cacheServer != null)
                {
                    cacheServer.Dispose();
                }
            }
        }

        bool stopProgressBar = false;
        string operationServerName = string.Empty;
        private CSVConfig csvConfig;

        private EXIMFormat _format;

        /// <summary>
        /// Only sets the flag, so the polling loop notices it on its next pass, within about 5
        /// seconds.
        /// </summary>
        public void ClosePowershell(Object sender, ConsoleCancelEventArgs args)
        {
           
            stopProgressBar = true;
        }



        private EncryptionConfiguration cacheEncryptionConfig;






        #endregion


        //---------Start Framework methods---------
        #region [ Start Framework Methods ]
        protected override void BeginProcessing()
        {
            // The handlers are added each time BeginProcessing runs, and OutputProvider is created
            // here before ProcessRecord uses it.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
            Console.CancelKeyPress += ClosePowershell;
            OutputProvider = new PowerShellOutputConsole(this);
        }

        #endregion
    }
}
