/*
 * Implements the Update-ClientCache PowerShell cmdlet, which edits the client-cache settings held
 * in a cache's configuration and pushes the result to every node of the cluster. PowerShell calls
 * BeginProcessing, which sets up assembly resolution and output and then runs UpdateClientCache;
 * ProcessRecord does nothing. UpdateClientCache first calls ValidateParameters, which parses the
 * string switches into the nullable fields, so those fields hold values only after validation
 * succeeds. It then connects through the RPC service object, authorizes, loads the configuration,
 * changes only the settings that were supplied, and hot-applies it before saying which changes are
 * immediate and which wait for a client cache restart. The RPC service object is disposed at the
 * end whatever the outcome.
 */
using System;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Config;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Automation.ToolsBase
{

    [System.Management.Automation.Cmdlet("Update","ClientCache")]
    public class UpdateClientCacheBase : UpdateClientCacheParameters, IConfiguration
    {
        /// <summary>
        /// Written as the eviction policy when -Eviction is false, and also read as the off state
        /// when eviction is turned back on.
        /// </summary>
        const string NoEviction = "none";
        /// <summary>
        /// Policy used when eviction is switched on and no other policy is set.
        /// </summary>
        const string DefaultEvictionPolicy = "lru";
        // Type of a Full-Data client cache: only such a client cache
        // carries the Full-Data options (FailQueryOnPartialDataset, disable L2 fallback, reload threshold).
        const string FullData = "full-data";

        /// <summary>
        /// Set in UpdateClientCache by GetCacheServer and used there for authorization, reading the
        /// configuration and the hot apply.
        /// </summary>
        ICacheServer cacheServer;
        /// <summary>
        /// Created with an empty server name; UpdateClientCache fills in Port and ServerName before
        /// GetCacheServer and disposes it in its finally block, so one instance serves a single
        /// update.
        /// </summary>
        Management.ServiceControl.NCacheRPCService NCache = new Management.ServiceControl.NCacheRPCService("");
        /// <summary>
        /// Parsed forms of the string switches, set only by ValidateParameters; null means the
        /// switch was not given and that setting is left as it is.
        /// </summary>
        bool? _enableClientCache;
        bool? _eviction;
        bool? _failQueryOnPartialDataset;
        bool? _disableL2FallbackOnMiss;

        /// <summary>
        /// Fills this object's parameter properties from raw arguments; the parser takes its target
        /// by ref as object, hence the local copy of this.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }

        /// <summary>
        /// Called by windows powershell on start of the processing pipeline
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                // Registered before any other work, so assembly loads that fail during the update
                // are routed to AssemblyResolver.GetAssembly.
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                // OutputProvider must exist before UpdateClientCache runs, because validation,
                // errors and results are all written through it.
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "Update-ClientCache";
                // The whole update runs here rather than in ProcessRecord, so it happens once per
                // invocation whatever the pipeline input.
                UpdateClientCache();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        protected override void ProcessRecord()
        {
        }

        /// <summary>
        /// validates the parameters so as there are no privilege errors and other errors.
        /// </summary>
        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            // A cache name alone is rejected: at least one setting switch has to be present.
            if (Enable == null && Eviction == null && Size == null && ClientPollingInterval == null
                && FailQueryOnPartialDataset == null && DisableL2FallbackOnMiss == null && DataReloadThreshold == null)
            {
                OutputProvider.WriteErrorLine("Error: Nothing to update. Specify at least one of -Enable, -Eviction, -Size, -ClientPollingInterval, -FailQueryOnPartialDataset, -DisableL2FallbackOnMiss or -DataReloadThreshold.");
                return false;
            }

            // Bool switches arrive as strings and are parsed by ToolsUtil.TryParseBoolean;
            // validation stops at the first bad value, and fields parsed before it stay set.
            bool boolValue;
            if (Enable != null)
            {
                if (!ToolsUtil.TryParseBoolean(Enable, out boolValue))
                {
                    OutputProvider.WriteErrorLine("Error: Invalid value '{0}' for -Enable. Specify true or false.", Enable);
                    return false;
                }
                _enableClientCache = boolValue;
            }

            if (Eviction != null)
            {
                if (!ToolsUtil.TryParseBoolean(Eviction, out boolValue))
                {
                    OutputProvider.WriteErrorLine("Error: Invalid value '{0}' for -Eviction. Specify true or false.", Eviction);
                    return false;
                }
                _eviction = boolValue;
            }

            // Both numbers are nullable: null skips the check, while zero or a negative value is
            // rejected, e.g. -Size 0 fails here.
            if (Size != null && Size <= 0)
            {
                OutputProvider.WriteErrorLine("Error: Cache size must be greater than zero.");
                return false;
            }

            if (ClientPollingInterval != null && ClientPollingInterval <= 0)
            {
                OutputProvider.WriteErrorLine("Error: Client polling interval must be greater than zero.");
                return false;
            }

            if (FailQueryOnPartialDataset != null)
            {
                bool failQueryOnPartialDataset;
                if (!ToolsUtil.TryParseBoolean(FailQueryOnPartialDataset, out failQueryOnPartialDataset))
                {
                    OutputProvider.WriteErrorLine("Error: Invalid value '{0}' for -FailQueryOnPartialDataset. Specify true or false.", FailQueryOnPartialDataset);
                    return false;
                }
                _failQueryOnPartialDataset = failQueryOnPartialDataset;
            }

            if (DisableL2FallbackOnMiss != null)
            {
                bool disableL2FallbackOnMiss;
                if (!ToolsUtil.TryParseBoolean(DisableL2FallbackOnMiss, out disableL2FallbackOnMiss))
                {
                    OutputProvider.WriteErrorLine("Error: Invalid value '{0}' for -DisableL2FallbackOnMiss. Specify true or false.", DisableL2FallbackOnMiss);
                    return false;
                }
                _disableL2FallbackOnMiss = disableL2FallbackOnMiss;
            }

            // The reload threshold is a percentage: 1..100.
            if (DataReloadThreshold != null && (DataReloadThreshold < 1 || DataReloadThreshold > 100))
            {
                OutputProvider.WriteErrorLine("Error: Data reload threshold is a percentage and must be between 1 and 100.");
                return false;
            }

            // Server is optional; when given it must pass ToolsUtil.IsValidIP, and when empty the
            // local machine name is used later.
            if (!string.IsNullOrEmpty(Server) && !ToolsUtil.IsValidIP(Server))
            {
                OutputProvider.WriteErrorLine("Error: Invalid Server IP or Hostname {0}.", Server);
                return false;
            }

            // The logo is printed only after every check has passed.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// Updates the client cache of the specified cache: enables or disables it
        /// and/or changes its size, eviction, polling interval or,
        /// for a Full-Data client cache, the Full-Data options. The new
        /// configuration is applied to all nodes of the cluster.
        /// </summary>
        public void UpdateClientCache()
        {
            try
            {
                if (!ValidateParameters())
                    return;

                // Credentials stay null unless both UserId and Password are non-empty; they are
                // encrypted before being passed to Authorize and the hot apply.
                byte[] userId = null;
                byte[] password = null;
                if (this.UserId != string.Empty && this.Password != string.Empty)
                {
                    userId = EncryptionUtil.Encrypt(this.UserId);
                    password = EncryptionUtil.Encrypt(this.Password);
                }

                // A port given on the command line wins; otherwise the next check picks
                // NCacheTcpPort or HttpPort depending on whether the RPC service uses TCP.
                if (this.Port != null)
                    this.NCache.Port = (int)this.Port;
                if (this.Port == null)
                    this.NCache.Port = this.NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                this.NCache.ServerName = string.IsNullOrEmpty(this.Server) ? Environment.MachineName : this.Server;
                // Connects with a 30-second timeout.
                this.cacheServer = this.NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                // Authorization is checked only when the server reports security enabled; the
                // exception thrown here is reported by the catch below through its message.
                if (cacheServer.IsSecurityEnabled() && !cacheServer.Authorize(userId, password))
                    throw new Exception("SecurityException: You do not have permissions to perform this operation on: " + this.NCache.ServerName);

                Config.NewDom.CacheServerConfig configuration = cacheServer.GetNewConfiguration(CacheName);
                if (configuration == null)
                {
                    OutputProvider.WriteErrorLine("Error: Cache '{0}' not found on the specified server.", CacheName);
                    return;
                }

                // A cache whose own type is client-cache is rejected, since the client-cache
                // settings are edited in the configuration of the cache that owns the client
                // cache.
                if ("client-cache".Equals(configuration.CacheSettings.CacheType, StringComparison.OrdinalIgnoreCase))
                {
                    OutputProvider.WriteErrorLine("Error: '{0}' is itself a client cache. Specify the cache it is a client cache of.", CacheName);
                    return;
                }

                ToolsUtil.VerifyClusterConfigurations(configuration, CacheName, null);

                // Changes below are written to this client cache entry, and configuration is then
                // passed to the hot apply.
                ClientCacheConfig clientCacheConfiguration = configuration.CacheSettings.ClientCache;
                if (clientCacheConfiguration == null || string.IsNullOrEmpty(clientCacheConfiguration.Name))
                {
                    OutputProvider.WriteErrorLine("Error: No client cache is configured for cache '{0}'. Create one first with New-ClientCache.", CacheName);
                    return;
                }

                if (_enableClientCache != null)
                    clientCacheConfiguration.Enabled = (bool)_enableClientCache;

                if (_eviction != null)
                {
                    // Turning eviction on keeps a policy that is already set, e.g. "lfu" stays,
                    // while an empty or "none" policy becomes "lru".
                    if ((bool)_eviction)
                    {
                        // "none" is the configured no-eviction state: turning eviction back on means the LRU policy.
                        if (string.IsNullOrEmpty(clientCacheConfiguration.EvictionPolicy) || NoEviction.Equals(clientCacheConfiguration.EvictionPolicy, StringComparison.OrdinalIgnoreCase))
                            clientCacheConfiguration.EvictionPolicy = DefaultEvictionPolicy;
                    }
                    else
                    {
                        clientCacheConfiguration.EvictionPolicy = NoEviction;
                    }
                }

                // Size is stored as text in megabytes, e.g. 512 becomes "512mb".
                if (Size != null)
                    clientCacheConfiguration.Size = Size + "mb";

                if (ClientPollingInterval != null)
                    clientCacheConfiguration.PollingInterval = ClientPollingInterval.Value;

                // Any one of the three Full-Data switches makes this a Full-Data update.
                bool fullDataUpdate = _failQueryOnPartialDataset != null || _disableL2FallbackOnMiss != null || DataReloadThreshold != null;
                if (fullDataUpdate)
                {
                    // The other settings have already been changed in memory by this point, but
                    // returning here skips the hot apply, so none of them is applied.
                    if (!FullData.Equals(clientCacheConfiguration.Type, StringComparison.OrdinalIgnoreCase))
                    {
                        OutputProvider.WriteErrorLine("Error: Client cache '{0}' of cache '{1}' is a regular client cache. -FailQueryOnPartialDataset, -DisableL2FallbackOnMiss and -DataReloadThreshold apply to a Full-Data client cache only, and the type is fixed when the client cache is created: remove it with Remove-ClientCache and create it again with New-ClientCache -Type FullData.", clientCacheConfiguration.Name, CacheName);
                        return;
                    }
                    // RefDatasets is created when absent so a Full-Data client cache without that
                    // section can still take the options.
                    if (clientCacheConfiguration.RefDatasets == null)
                        clientCacheConfiguration.RefDatasets = new RefDatasets();
                    if (_failQueryOnPartialDataset != null)
                        clientCacheConfiguration.RefDatasets.FailQueryOnPartialDataset = (bool)_failQueryOnPartialDataset;
                    if (_disableL2FallbackOnMiss != null)
                        clientCacheConfiguration.RefDatasets.DisableL2FallbackOnMiss = (bool)_disableL2FallbackOnMiss;
                    // Already limited to 1..100 by ValidateParameters.
                    if (DataReloadThreshold != null)
                        clientCacheConfiguration.RefDatasets.ResyncPoint = DataReloadThreshold.Value;
                }

                // True only when the configuration was applied on all nodes; the success message
                // reads values back from clientCacheConfiguration, so it shows the resulting state
                // including settings that were not changed.
                bool enable = ToolsUtil.HotApplyConfigurationOnAllNodes(this.NCache, cacheServer, configuration, CacheName, userId, password, OutputProvider);
                if (enable)
                {
                    OutputProvider.WriteLine("Client cache '{0}' of cache '{1}' updated successfully: {2}, size '{3}', eviction '{4}', polling interval {5}s.", clientCacheConfiguration.Name, CacheName, clientCacheConfiguration.Enabled ? "enabled" : "disabled", clientCacheConfiguration.Size, clientCacheConfiguration.EvictionPolicy, clientCacheConfiguration.PollingInterval);
                    // The enable and disable notes appear only when -Enable was given.
                    if (_enableClientCache != null && !(bool)_enableClientCache)
                        OutputProvider.WriteLine("Connected applications now use the server cache at once, and a running client cache host stops itself; no reconnect is needed.");
                    else if (_enableClientCache != null)
                        OutputProvider.WriteLine("Connected applications that already had the client cache resume it at once; other applications get it when they next connect.");
                    if (Size != null)
                        OutputProvider.WriteLine("The new size is applied at once to running client caches; no reconnect is needed.");

                    // Builds one phrase for the settings that need a restart so the verb agrees:
                    // eviction alone gives "Eviction takes effect", both give "Eviction and
                    // polling interval take effect".
                    string deferredSettings = null;
                    if (_eviction != null)
                        deferredSettings = "Eviction";
                    if (ClientPollingInterval != null)
                        deferredSettings = deferredSettings == null ? "Polling interval" : deferredSettings + " and polling interval";
                    if (deferredSettings != null)
                        OutputProvider.WriteLine("{0} take{1} effect when the client cache is next started; a running client cache keeps its current value.", deferredSettings, deferredSettings.Contains(" and ") ? "" : "s");

                    // RefDatasets is non-null here, since a Full-Data update creates it above.
                    if (fullDataUpdate)
                    {
                        OutputProvider.WriteLine("Full-Data options: fail query on partial dataset {0}, L2 fallback on miss {1}, data reload threshold {2}%.",
                            clientCacheConfiguration.RefDatasets.FailQueryOnPartialDataset ? "on" : "off",
                            clientCacheConfiguration.RefDatasets.DisableL2FallbackOnMiss ? "disabled" : "enabled",
                            clientCacheConfiguration.RefDatasets.ResyncPoint);
                        OutputProvider.WriteLine("They take effect when the client cache is next started; a running client cache keeps its current values. The reference data types themselves are managed with Add-ClientCacheRefDataType / Remove-ClientCacheRefDataType.");
                    }
                }
                else
                {
                    OutputProvider.WriteErrorLine("Client cache of cache '{0}' could not be updated on all nodes.", CacheName);
                }
                OutputProvider.WriteLine(Environment.NewLine);
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
            }
            finally
            {
                // Runs on every path, including the early returns and caught exceptions.
                this.NCache.Dispose();
            }
        }
    }
}
