/*
 * Creates a client cache for an existing cache by adding a client-cache section to that cache's
 * server-side configuration and pushing the changed configuration to every node. BeginProcessing
 * sets up output and calls CreateClientCache, which first runs ValidateParameters. Validation
 * fills in defaults for Size and Type and parses Eviction into the _eviction field, which is read
 * later when the section is built. CreateClientCache then connects and, if security is enabled,
 * authorizes. It loads the cache configuration, refuses if a named client cache already exists,
 * builds the new section and applies it through ToolsUtil.HotApplyConfigurationOnAllNodes. The RPC
 * service is disposed in a finally block on every path.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Text.RegularExpressions;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    /// <summary>
    /// Creates an InProc or OutProc client cache: adds a client-cache section to the target
    /// cache's server-side configuration and applies it on all nodes of the cache.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "ClientCache")]
    public class CreateClientCacheBase : CreateClientCacheParameters, IConfiguration
    {
        /// <summary>
        /// Server name and port are set in CreateClientCache just before GetCacheServer, and the
        /// object is disposed at the end of that method, so one instance serves a single run.
        /// </summary>
        private readonly NCacheRPCService NCache = new NCacheRPCService("");
        private ICacheServer cacheServer;
        /// <summary>
        /// Holds the parsed Eviction value. Null means the parameter was not given, and in that
        /// case the new section keeps its default eviction policy.
        /// </summary>
        private bool? _eviction;

        /// <summary>
        /// Fills this object's parameter properties from a raw argument array for use outside the
        /// PowerShell pipeline. The parser receives the object through a ref object variable.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object baseObject = this;
            CommandLineArgumentParser.CommandLineParser(ref baseObject, args);
        }

        protected override void BeginProcessing()
        {
            try
            {
                // The resolver is registered before any other work so that assemblies the
                // following calls cannot find are resolved through AssemblyResolver.GetAssembly.
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;
                // OutputProvider must be assigned before CreateClientCache runs, because every
                // validation and error path writes through it.
                OutputProvider = new PowerShellOutputConsole(this);
                TOOLNAME = "New-ClientCache";
                CreateClientCache();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        public bool ValidateParameters()
        {
            if (string.IsNullOrEmpty(CacheName))
            {
                OutputProvider.WriteErrorLine("Error: Cache name not specified.");
                return false;
            }

            // Matches any character outside letters, digits, underscore and hyphen. For example,
            // "my-cache_1" passes, while "my.cache" fails because of the '.'.
            var r = new Regex("[^A-Za-z0-9_-]");
            if (r.IsMatch(CacheName))
            {
                OutputProvider.WriteErrorLine(string.Format("No special characters are allowed in the cache name {0}.", CacheName));
                return false;
            }

            // Size is in megabytes, since it is written as Size + "mb". The default 1024 becomes
            // "1024mb" in the config.
            if (Size == null)
                Size = 1024;

            // Both zero and negative sizes are rejected here.
            if (Size <= 0)
            {
                OutputProvider.WriteErrorLine("Error: Cache Size cannot be negative.");
                return false;
            }

            if (Type == null)
                Type = ClientCacheType.Regular;

            // Eviction arrives as a string. A value that parses to true later maps to "lru" and
            // false maps to "none".
            if (Eviction != null)
            {
                bool parsedEviction;
                if (!ToolsUtil.TryParseBoolean(Eviction, out parsedEviction))
                {
                    OutputProvider.WriteErrorLine("Error: Invalid value '{0}' for -Eviction. Specify true or false.", Eviction);
                    return false;
                }
                _eviction = parsedEviction;
            }

            // A supplied Path only produces a warning. Validation still succeeds.
            if (!string.IsNullOrEmpty(Path))
            {
                OutputProvider.WriteWarning(
                    "-Path is no longer used: client cache configuration is derived from the server-side client-config section.");
            }

            // The logo is printed only once every check has passed.
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        public void CreateClientCache()
        {
            try
            {
                if (!ValidateParameters())
                    return;

                byte[] userId = null;
                byte[] password = null;

                // Credentials are encrypted only when both are non-empty. Otherwise null arrays
                // are passed to Authorize and to the hot-apply call.
                if (UserId != string.Empty && Password != string.Empty)
                {
                    userId = EncryptionUtil.Encrypt(UserId);
                    password = EncryptionUtil.Encrypt(Password);
                }

                // An explicit Port wins. Without one, the default depends on whether the service
                // uses TCP.
                if (this.Port != null)
                    this.NCache.Port = (int)this.Port;

                if (this.Port == null)
                    this.NCache.Port = this.NCache.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;

                this.NCache.ServerName = Server;
                // Connection attempts wait up to 30 seconds.
                cacheServer = this.NCache.GetCacheServer(new TimeSpan(0, 0, 0, 30), true);

                // Authorize is consulted only when the server reports that security is enabled.
                if (cacheServer.IsSecurityEnabled())
                {
                    if (!cacheServer.Authorize(userId, password))
                    {
                        throw new Exception("SecurityException: You do not have permissions to perform this operation on: " + Server);
                    }
                }

                CacheServerConfig serverConfig = cacheServer.GetNewConfiguration(CacheName);
                if (serverConfig == null)
                {
                    OutputProvider.WriteErrorLine("Error: Cache '{0}' not found on the specified node.", CacheName);
                    return;
                }

                Alachisoft.NCache.Config.Dom.ClientCacheConfig existing = serverConfig.CacheSettings.ClientCache;
                // An existing section with a name blocks creation even when it is disabled, in
                // which case the message appends " (disabled)". A section with an empty name is
                // simply replaced.
                if (existing != null && !string.IsNullOrEmpty(existing.Name))
                {
                    OutputProvider.WriteErrorLine(
                        "Error: Client cache '{0}' already exists on cache '{1}'{2}. Remove it first with Remove-ClientCache.",
                        existing.Name, CacheName, existing.Enabled ? "" : " (disabled)");
                    return;
                }

                // A regular client cache can be added while the cache is running. Only the
                // full-data type requires the clustered cache to be stopped.
                if (cacheServer.IsRunning(CacheName))
                {
                    if (Type == ClientCacheType.FullData)
                    {
                        throw new Exception(CacheName + " is Running on " + this.NCache.ServerName + "\nFull-Data client cache cannot be created while the clustered cache is running.\nStop the cache first and try again ");
                    }
                }

                Alachisoft.NCache.Config.Dom.ClientCacheConfig cc = new Alachisoft.NCache.Config.Dom.ClientCacheConfig();
                // The new section is attached before it is filled in. Because serverConfig holds
                // this same object, the field assignments below end up in the configuration that
                // gets applied.
                serverConfig.CacheSettings.ClientCache = cc;

                cc.Enabled = true;
                cc.InProc = InProc.IsPresent;
                // The client cache name is derived from the cache name rather than taken from a
                // parameter.
                cc.Name = ClientCacheNaming.Derive(CacheName);
                cc.Size = Size.ToString() + "mb";
                cc.Type = Type == ClientCacheType.FullData ? "full-data" : "regular";
                // Without an explicit DataFormat, InProc uses "Object" and OutProc uses
                // "Serialized".
                cc.DataFormat = DataFormat != null ? DataFormat.Value.ToString() : (cc.InProc ? "Object" : "Serialized");
                // CleanupInterval and the eviction policy are written only when supplied, leaving
                // the section's defaults otherwise.
                if (CleanupInterval != null)
                    cc.CleanupInterval = (int)CleanupInterval;
                if (_eviction != null)
                    cc.EvictionPolicy = (bool)_eviction ? "lru" : "none";

                // Reference-dataset settings apply only to full-data caches. Switch presence
                // becomes a bool, and DataReloadThreshold is copied unchanged into ResyncPoint.
                if (Type == ClientCacheType.FullData)
                {
                    if (cc.RefDatasets == null)
                        cc.RefDatasets = new Alachisoft.NCache.Config.Dom.RefDatasets();
                    cc.RefDatasets.FailQueryOnPartialDataset = FailQueryOnPartialDataset.IsPresent;
                    cc.RefDatasets.DisableL2FallbackOnMiss = DisableL2FallbackOnMiss.IsPresent;
                    cc.RefDatasets.ResyncPoint = DataReloadThreshold;
                }

                // Apply the configuration on every node of the cache.
                if (!ToolsUtil.HotApplyConfigurationOnAllNodes(this.NCache, cacheServer, serverConfig, CacheName, userId, password, OutputProvider))
                {
                    // Nothing is undone when hot-apply fails. The message asks for a re-run so
                    // that all nodes end up with the same configuration.
                    OutputProvider.WriteErrorLine("Error: Client cache '{0}' could not be applied on all nodes of cache '{1}'. Re-run New-ClientCache once every node is reachable so all nodes carry the same configuration.", cc.Name, CacheName);
                    return;
                }

                OutputProvider.WriteLine("Client cache '{0}' ({1}) configured on cache '{2}' successfully.", cc.Name, cc.InProc ? "InProc" : "OutProc", CacheName);
                if (Type == ClientCacheType.FullData)
                {
                    OutputProvider.WriteLine("Add its reference data types with Add-ClientCacheRefDataType.");
                }
                // The new section affects only client connections opened after this point.
                OutputProvider.WriteLine("This change will take effect only for new client connections. Existing client connections will not be affected.");
                OutputProvider.WriteLine(Environment.NewLine);
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Error: {0}", ex.Message);
            }
            finally
            {
                // Runs on every path, including the early returns after validation and the
                // existence check, because they sit inside the try.
                this.NCache.Dispose();
            }
        }
    }
}
