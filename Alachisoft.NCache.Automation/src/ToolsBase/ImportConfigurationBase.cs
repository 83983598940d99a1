/*
 * Imports configuration that was exported to a folder into one or more servers, running as a
 * PowerShell cmdlet. BeginProcessing sets up output and calls ImportCacheConfiguration. That
 * method checks the folder, builds the target list from Server, connects to the first target and
 * passes that connection to ImportConfigurations. ImportConfigurations reads the server and export
 * versions, then handles each requested ConfigurationType by reading its file under Path and
 * applying it. Most kinds go to each node through ForEachSpecificTargetNode and WithNode, which
 * reuse the first connection whenever the node name matches; caches and bridges have their own
 * loops. Cache import records which caches landed on which nodes in shared dictionaries, and
 * CopyAssemblies reads these afterwards, so it must run after ImportCacheConfig.
 */
using Alachisoft.NCache.Automation.Util;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Config;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Exceptions;
using Alachisoft.NCache.Common.PostActionManagement;
using Alachisoft.NCache.Config.Dom;
using Alachisoft.NCache.Config.NewDom;
using CacheServerConfig = Alachisoft.NCache.Config.NewDom.CacheServerConfig;
using Alachisoft.NCache.Licensing.DOM;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.ServiceControl;
using Alachisoft.NCache.Tools.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace Alachisoft.NCache.Automation.ToolsBase
{
    [Cmdlet(VerbsData.Import, "Configuration")]
    public class ImportConfigurationBase : ToolsParametersBase.ImportConfigurationParameters, IConfiguration
    {
        /// <summary>
        /// Primary service client. ImportCacheConfiguration sets its ServerName and Port before any
        /// connection is made. WithNode compares node names with ServerName to decide whether to
        /// reuse the primary connection instead of opening a new one. It is disposed in
        /// ImportCacheConfiguration's finally block, so an instance runs the import once.
        /// </summary>
        private readonly NCacheRPCService _ncacheService = new NCacheRPCService(string.Empty);

        /// <summary>
        /// Names of caches registered on at least one target during the current ImportCacheConfig
        /// run, in file order. The list is cleared at the start of each run, and CopyAssemblies
        /// walks it to decide which deploy folders to send.
        /// </summary>
        private readonly List<string> _importedCacheNames = new List<string>();
        /// <summary>
        /// Maps each imported cache name to the targets where registration succeeded. Keys compare
        /// ignoring case, so a lookup with different casing still finds the entry. CopyAssemblies
        /// sends assemblies only to these nodes, not to every target.
        /// </summary>
        private readonly Dictionary<string, string[]> _importedCacheNodes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache configurations as they were after PrepareCacheConfiguration filled in defaults,
        /// keyed ignoring case. RebindBridgeTargetCaches uses them first, so a cache imported in
        /// this run is not read back from a server.
        /// </summary>
        private readonly Dictionary<string, CacheServerConfig> _importedCacheConfigs = new Dictionary<string, CacheServerConfig>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matches any single character that is not a letter, digit, underscore or hyphen, so
        /// IsMatch returning true means the name holds a forbidden character. For example,
        /// "my.cache" matches on the dot and is rejected, while "my_cache-1" passes.
        /// </summary>
        private readonly Regex _rgx = new Regex(@"[^A-Za-z0-9_-]");

        /// <summary>
        /// Filled by ResolveTargetServers. It stays empty until ImportCacheConfiguration runs, so
        /// every per-node loop does nothing before then.
        /// </summary>
        private string[] _targetServers = new string[0];
        /// <summary>
        /// Maps a cache name to the file names deployed for it. CopyAssemblies fills it, and
        /// ReportUndeployedProviders compares it with the provider assemblies named in the cache
        /// configuration.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _deployedAssemblies = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Parsed versions of the export and of the primary target; either stays null when it
        /// cannot be read or parsed.
        /// </summary>
        private Version _exportedVersion;
        private Version _targetVersion;
        private string _exportedVersionName;
        private string _targetVersionName;

        /// <summary>
        /// True only when both versions are known and match. ReadExportedVersion returns quietly
        /// when it is true and prints a notice about the difference or the unknown target version
        /// otherwise.
        /// </summary>
        private bool UpdatesServerSpecificSettings
        {
            get
            {
                return IsSameVersion(_exportedVersion, _targetVersion);
            }
        }

        private static bool IsSameVersion(Version exported, Version target)
        {
            if (exported == null || target == null)
            {
                return false;
            }

            return exported.Major == target.Major
                && exported.Minor == target.Minor
                && exported.Build == target.Build;
        }

        private string[] ResolveTargetServers()
        {
            // Server is a comma-separated list. For example, " a, B ,,b" yields ["a", "B"]:
            // entries are trimmed, empty ones are dropped, and the case-insensitive Distinct keeps
            // the first spelling of each name.
            string[] servers = (Server ?? string.Empty)
                .Split(',')
                .Select(server => server.Trim())
                .Where(server => server.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // A null, empty or all-comma Server falls back to the local machine, so there is
            // always at least one target and _targetServers[0] is safe to read.
            if (servers.Length == 0)
            {
                return new[] { Environment.MachineName };
            }

            return servers;
        }

        /// <summary>
        /// Path must be a full path to an existing directory. The logo prints only after both
        /// checks pass, so a run with a bad path shows just the error. A false result makes the
        /// caller stop before any connection is made.
        /// </summary>
        public bool ValidateParameters()
        {
            if (!AppUtil.IsFullPath(Path))
            {
                OutputProvider.WriteErrorLine("Error: Invalid path specified.");
                return false;
            }

            if (!Directory.Exists(Path))
            {
                OutputProvider.WriteErrorLine("Error: Specified path '{0}' does not exist.", Path);
                return false;
            }

            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);
            return true;
        }

        /// <summary>
        /// Top-level import. It validates, picks the port, connects to the first target and runs
        /// the import, and reports any exception that escapes as a single error line. Nothing is
        /// rethrown, so the cmdlet itself does not fail.
        /// </summary>
        public void ImportCacheConfiguration()
        {
            ICacheServer cacheServer = null;

            try
            {
                if (!ValidateParameters())
                {
                    return;
                }

                // -1 marks a port that was not given; the default then depends on whether the
                // service client uses TCP or HTTP.
                if (Port == -1)
                {
                    Port = _ncacheService.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
                }

                _targetServers = ResolveTargetServers();

                // The first target becomes the primary connection. Versions are read from it, and
                // WithNode reuses it for any node with the same name, ignoring case.
                _ncacheService.ServerName = _targetServers[0];
                _ncacheService.Port = Port;

                try
                {
                    // Waits up to 30 seconds. A TLS failure is reported with the whole exception
                    // and any other failure with the server name and detail; either one ends the
                    // import without touching any target.
                    cacheServer = _ncacheService.GetCacheServer(TimeSpan.FromSeconds(30), true);
                }
                catch (TLSException tlsException)
                {
                    OutputProvider.WriteErrorLine($"Error: {tlsException}");
                    return;
                }
                catch (Exception getServerException)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on server '{0}'. {1}", _ncacheService.ServerName, ToolsUtil.GetErrorDetail(getServerException));
                    return;
                }

                // Credentials are encrypted only when both user and password are given; otherwise
                // both stay null and are passed down that way to every server call.
                byte[] encodedUserId = null, encodedPassword = null;

                if (!string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(Password))
                {
                    encodedUserId = EncryptionUtil.Encrypt(UserId);
                    encodedPassword = EncryptionUtil.Encrypt(Password);
                }

                // A null server returned without an exception ends the import with no message.
                if (cacheServer != null)
                {
                    ImportConfigurations(cacheServer, encodedUserId, encodedPassword);
                }
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: {0}", ToolsUtil.GetErrorDetail(e));
            }
            finally
            {
                // Runs even after the early returns inside try, so the service client and any
                // opened server are always released. Because the client is disposed here, the same
                // instance cannot import again.
                _ncacheService.Dispose();

                if (cacheServer != null)
                    cacheServer.Dispose();
            }
        }

        /// <summary>
        /// Type chooses which blocks run; All runs every block in the order written. Versions are
        /// read first because ReadExportedVersion's message depends on the target version read just
        /// before. Caches are imported before the other kinds, and their assemblies are copied
        /// inside ImportCacheConfig, where the imported-cache state is fresh.
        /// </summary>
        private void ImportConfigurations(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            bool importAll = Type == ConfigurationType.All;

            ReadTargetVersion(cacheServer);
            ReadExportedVersion();

            if (importAll || Type == ConfigurationType.Cache)
            {
                ImportCacheConfig(cacheServer, userId, password);
            }

            if (importAll || Type == ConfigurationType.Service)
            {
                // Each per-node block receives the server connection and the target's display name
                // for its messages; a failure on one node is reported and the next node is still
                // tried.
                ForEachSpecificTargetNode(cacheServer, "NCache Service configuration", (server, serverName) => ImportNCacheServiceConfig(server, serverName, userId, password));
            }

            if (importAll || Type == ConfigurationType.BridgeService)
            {
                // File names for Windows and Linux layouts come from ToolsUtil (null selects the
                // Windows name). The lambda sends the filtered settings through the node's
                // bridge-service call with the encrypted credentials.
                ForEachSpecificTargetNode(cacheServer, "NCache Bridge Service configuration", (server, serverName) =>
                    ImportInstalledServiceConfig(serverName, "NCache Bridge Service",
                        ToolsUtil.GetBridgeServiceConfigFileName(null), ToolsUtil.GetBridgeServiceConfigFileName("Linux"),
                        config => server.ApplyBridgeServiceConfig(config, userId, password)));
            }

            if (importAll || Type == ConfigurationType.ExecutionService)
            {
                // Same flow as the bridge service block, with the execution service file names and
                // apply call.
                ForEachSpecificTargetNode(cacheServer, "NCache Execution Service configuration", (server, serverName) =>
                    ImportInstalledServiceConfig(serverName, "NCache Execution Service",
                        ToolsUtil.GetExecutionServiceConfigFileName(null), ToolsUtil.GetExecutionServiceConfigFileName("Linux"),
                        config => server.ApplyExecutionServiceConfig(config, userId, password)));
            }

            if (importAll || Type == ConfigurationType.TLS)
            {
                ForEachSpecificTargetNode(cacheServer, "TLS configuration", (server, serverName) => ImportTLSConfig(server, serverName, userId, password));
            }

            if (importAll || Type == ConfigurationType.Bridge)
            {
                // Bridge import does not use the cache server connection; it opens a bridge
                // service connection to each target on its own.
                ImportBridgeConfig();
            }

            if (importAll || Type == ConfigurationType.Monitoring)
            {
                // This block and the four after it copy a file's bytes unchanged to each node
                // under the same file name; only the subject text and file name differ.
                ForEachSpecificTargetNode(cacheServer, "Monitoring configuration", (server, serverName) => ImportConfigFile(server, serverName, "Monitoring", "monitoring.ncconf"));
            }

            if (importAll || Type == ConfigurationType.OpenTelemetry)
            {
                ForEachSpecificTargetNode(cacheServer, "OpenTelemetry configuration", (server, serverName) => ImportConfigFile(server, serverName, "OpenTelemetry", "otel.ncconf"));
            }

            if (importAll || Type == ConfigurationType.Alerts)
            {
                ForEachSpecificTargetNode(cacheServer, "Alerts configuration", (server, serverName) => ImportConfigFile(server, serverName, "Alerts", "alerts.xml"));
            }

            if (importAll || Type == ConfigurationType.EmailTemplate)
            {
                ForEachSpecificTargetNode(cacheServer, "Email Template configuration", (server, serverName) => ImportConfigFile(server, serverName, "Email Template", "emails-template.xml"));
            }

            if (importAll || Type == ConfigurationType.PostActions)
            {
                ForEachSpecificTargetNode(cacheServer, "Post Actions configuration", (server, serverName) => ImportConfigFile(server, serverName, "Post Actions", "post-actions.ncconf"));
            }

            if (importAll || Type == ConfigurationType.Resp)
            {
                ForEachSpecificTargetNode(cacheServer, "RESP configuration", (server, serverName) => ImportConfigFile(server, serverName, "RESP", "resp.ncconf"));
            }

            if (importAll || Type == ConfigurationType.Security)
            {
                ForEachSpecificTargetNode(cacheServer, "Security configuration", (server, serverName) => ImportSecurityConfig(server, serverName, userId, password));
            }
        }

        /// <summary>
        /// Both fields are reset first, so a failed read leaves them null and
        /// UpdatesServerSpecificSettings false. Errors are reported, not thrown, so the import goes
        /// on without version information. Null license info also leaves both fields null.
        /// </summary>
        private void ReadTargetVersion(ICacheServer cacheServer)
        {
            _targetVersion = null;
            _targetVersionName = null;
            try
            {
                ServerLicenseInfo serverLicenseInfo = cacheServer.GetServerLicenseInfo(false);
                if (serverLicenseInfo == null)
                {
                    return;
                }
                _targetVersionName = serverLicenseInfo.InstallationVersion;
                _targetVersion = ExportInfo.GetVersion(_targetVersionName);
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error : Failed to read the NCache version of server {0}: {1}", _ncacheService.ServerName, ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// A missing export-info file is a notice, not an error: the fields stay null and every
        /// configuration is still imported.
        /// </summary>
        private void ReadExportedVersion()
        {
            _exportedVersion = null;
            _exportedVersionName = null;

            string exportInfoPath = System.IO.Path.Combine(Path, "export-info.ncconf");
            if (!File.Exists(exportInfoPath))
            {
                OutputProvider.WriteLine("The configuration does not specify the NCache version it was exported with, which NCache 5.3 and earlier did not. It is imported the way it was exported.");
                return;
            }

            try
            {
                // A parse failure throws into the catch below, which reports it and leaves the
                // version fields null.
                ExportInfo exportInfo = DeserializeFromXml<ExportInfo>(exportInfoPath);
                if (exportInfo == null)
                {
                    return;
                }

                // The parsed version prefers the Version field and falls back to NCacheVersion
                // when Version gives null, while the display name prefers NCacheVersion when it is
                // set. The two can therefore come from different fields.
                _exportedVersion = ExportInfo.GetVersion(exportInfo.Version) ?? ExportInfo.GetVersion(exportInfo.NCacheVersion);
                _exportedVersionName = string.IsNullOrEmpty(exportInfo.NCacheVersion) ? exportInfo.Version : exportInfo.NCacheVersion;
                OutputProvider.WriteLine("Importing the configuration exported from NCache {0} on server {1}.", _exportedVersionName, exportInfo.Server);

                // Matching versions need no further message; otherwise the user is told whether
                // the target version is unknown or different.
                if (UpdatesServerSpecificSettings)
                {
                    return;
                }

                if (_targetVersion == null)
                {
                    OutputProvider.WriteLine("\nThe NCache version of server {0} could not be read. The configuration is imported the way it was exported.", _ncacheService.ServerName);
                    return;
                }

                OutputProvider.WriteLine("Server {0} is running NCache {1}. The configuration is imported the way NCache {2} exported it.", _ncacheService.ServerName, _targetVersionName, _exportedVersionName);
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: Failed to read the NCache version of the exported configuration: {0}", ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// Reads config.ncconf, filters and validates the caches, registers each one on every
        /// target, records where it succeeded, then deploys assemblies for the caches that were
        /// imported.
        /// </summary>
        private void ImportCacheConfig(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            string filePath;
            if (!TryGetConfigurationFile("config.ncconf", out filePath))
            {
                return;
            }

            // Null means loading failed and the error was already printed; an empty array means
            // the file was read but held no cache configuration, which gets its own message.
            CacheServerConfig[] exportedConfigurations = LoadConfigurations<CacheServerConfig>(filePath);
            if (exportedConfigurations == null)
            {
                return;
            }

            if (exportedConfigurations.Length == 0)
            {
                OutputProvider.WriteErrorLine("Error: No valid cache configuration found in '{0}'.", filePath);
                return;
            }

            // The Name filter applies only when Type is Cache; under All every cache in the file
            // is imported. For example, Name "Orders" keeps a config named "orders" because the
            // match ignores case.
            string cacheName = Type == ConfigurationType.All ? null : Name;
            if (!string.IsNullOrEmpty(cacheName))
            {
                exportedConfigurations = exportedConfigurations
                    .Where(config => string.Equals(config.Name, cacheName, StringComparison.OrdinalIgnoreCase))
                    .ToArray();

                if (exportedConfigurations.Length == 0)
                {
                    OutputProvider.WriteErrorLine("Error: Specified cache '{0}' is not present in the exported configuration.", cacheName);
                    return;
                }
            }

            // Validation runs on all remaining configurations before any registration. If it
            // throws, the exception reaches ImportCacheConfiguration's catch and the rest of the
            // import, including other configuration types, is skipped.
            ConfigurationValidator validator = new ConfigurationValidator();
            object[] configurationsToValidate = exportedConfigurations;
            validator.ValidateConfiguration(configurationsToValidate);

            // Clearing stops results from an earlier run on the same instance from feeding
            // CopyAssemblies or the bridge rebinding.
            _importedCacheNames.Clear();
            _importedCacheNodes.Clear();
            _importedCacheConfigs.Clear();

            foreach (CacheServerConfig serverConfig in exportedConfigurations)
            {
                // A configuration that fails the checks is reported and skipped; the others still
                // go ahead.
                if (!PrepareCacheConfiguration(serverConfig))
                {
                    continue;
                }

                // A cache counts as imported when at least one target registered it, and only
                // those targets are recorded as its nodes.
                List<string> importedOnTargets = new List<string>();

                foreach (string targetServer in _targetServers)
                {
                    try
                    {
                        // WithNode reuses the primary connection for the matching target and opens
                        // and disposes a separate connection for every other target.
                        bool imported = WithNode(targetServer, cacheServer, server =>
                        {
                            // An existing cache with the same name is never overwritten; it is
                            // reported and counts as a failure on that node only.
                            if (CacheNameExists(server, serverConfig.Name))
                            {
                                OutputProvider.WriteErrorLine("Error: Cache '{0}' already exists on server '{1}:{2}'.", serverConfig.Name, targetServer, Port);
                                return false;
                            }

                            OutputProvider.WriteLine("Creating cache '{0}' on server '{1}'.", serverConfig.Name, targetServer);

                            // The post-action context is built per target, so it names the server
                            // the cache is being created on.
                            PostActionContext postActionContext = ToolsUtil.CreatePostActionContext(serverConfig, targetServer, PostActionsEnum.CacheCreation);

                            if (!server.RegisterCache(serverConfig.Name, serverConfig, string.Empty, false, userId, password, false, null, string.Empty, postActionContext))
                            {
                                OutputProvider.WriteErrorLine("Error: Cache '{0}' could not be registered on server '{1}:{2}'.", serverConfig.Name, targetServer, Port);
                                return false;
                            }

                            OutputProvider.WriteLine("Cache '{0}' successfully created on server {1}:{2}.\n", serverConfig.Name, targetServer, Port);
                            return true;
                        });

                        if (imported)
                        {
                            importedOnTargets.Add(targetServer);
                        }
                    }
                    catch (Exception e)
                    {
                        // Connection or registration exceptions are caught per target, so one
                        // unreachable server does not stop the import on the rest.
                        OutputProvider.WriteErrorLine("Failed to import configuration of cache '{0}' on server '{1}'.\nError detail : {2}", serverConfig.Name, targetServer, ToolsUtil.GetErrorDetail(e));
                    }
                }

                // The config stored here is the same object PrepareCacheConfiguration changed,
                // including any generated ConfigID and deployment list.
                if (importedOnTargets.Count > 0)
                {
                    _importedCacheNames.Add(serverConfig.Name);
                    _importedCacheNodes[serverConfig.Name] = importedOnTargets.ToArray();
                    _importedCacheConfigs[serverConfig.Name] = serverConfig;
                }
            }

            // Assemblies are copied only when module import was not turned off and at least one
            // cache was registered.
            if (!DoNotImportModules && _importedCacheNames.Count > 0)
            {
                CopyAssemblies(cacheServer);
            }
        }

        /// <summary>
        /// Checks an exported cache configuration and fills missing parts in place, returning false
        /// with an error for the first problem found. The changes, such as a new ConfigID or
        /// deployment list, carry into registration and into _importedCacheConfigs.
        /// </summary>
        private bool PrepareCacheConfiguration(CacheServerConfig config)
        {
            if (string.IsNullOrEmpty(config.Name))
            {
                OutputProvider.WriteErrorLine("Error: Cache name is not specified in the exported configuration.");
                return false;
            }

            if (_rgx.IsMatch(config.Name))
            {
                OutputProvider.WriteErrorLine("Error: No special characters are allowed in the cache name {0}.", config.Name);
                return false;
            }

            if (config.CacheSettings == null)
            {
                OutputProvider.WriteErrorLine("Error: Cache settings are not specified for cache '{0}'.", config.Name);
                return false;
            }

            if (config.CacheSettings.Storage == null || config.CacheSettings.Storage.Size <= 0)
            {
                OutputProvider.WriteErrorLine("Error: Cache size is not specified for cache '{0}'.", config.Name);
                return false;
            }

            if (config.CacheSettings.CacheTopology == null || string.IsNullOrEmpty(config.CacheSettings.CacheTopology.Topology))
            {
                OutputProvider.WriteErrorLine("Error: Cache topology is not specified for cache '{0}'.", config.Name);
                return false;
            }

            // The comparison is exact and case-sensitive against "mirrored".
            if (config.CacheSettings.CacheTopology.Topology == "mirrored")
            {
                OutputProvider.WriteErrorLine("Mirror Cache is no longer supported. This cache topology was supported in previous versions. Cache '{0}' cannot be imported.", config.Name);
                return false;
            }

            if (config.CacheSettings.CacheType == "clustered-cache")
            {
                if (config.CacheSettings.CacheTopology.ClusterSettings == null)
                {
                    OutputProvider.WriteErrorLine("Error: Cluster settings not specified for cluster cache '{0}'.", config.Name);
                    return false;
                }

                if (config.CacheSettings.CacheTopology.ClusterSettings.Channel == null)
                {
                    OutputProvider.WriteErrorLine("Error: Cluster channel related settings not specified for cluster cache '{0}'.", config.Name);
                    return false;
                }

                // A clustered cache with no deployment servers gets every target as a node. For
                // example, -Server "a,b" yields nodes a and b, each built with false. Any existing
                // empty deployment object is replaced, not extended.
                if (config.CacheDeployment == null || config.CacheDeployment.Servers == null || config.CacheDeployment.Servers.NodesList.Count == 0)
                {
                    config.CacheDeployment = new CacheDeployment();
                    config.CacheDeployment.Servers = new ServersNodes();
                    foreach (string node in _targetServers)
                    {
                        config.CacheDeployment.Servers.NodesList.Add(new ServerNode(node, false));
                    }
                }
            }

            if (config.CacheSettings.Notifications == null)
            {
                config.CacheSettings.Notifications = new Notifications();
            }

            if (config.CacheSettings.Log == null)
            {
                config.CacheSettings.Log = new Log();
            }

            // A missing performance-counter block is created and enabled; a block present in the
            // export is kept as it is.
            if (config.CacheSettings.PerfCounters == null)
            {
                config.CacheSettings.PerfCounters = new PerfCounters();
                config.CacheSettings.PerfCounters.Enabled = true;
            }

            // A ConfigID is generated only when the export lacks one, so an exported ID is kept.
            if (string.IsNullOrEmpty(config.ConfigID))
            {
                config.ConfigID = Guid.NewGuid().ToString();
            }

            return true;
        }

        /// <summary>
        /// A cache counts as present when the target returns a non-null configuration for that
        /// name.
        /// </summary>
        private bool CacheNameExists(ICacheServer cacheServer, string cacheName)
        {
            return cacheServer.GetNewConfiguration(cacheName) != null;
        }

        /// <summary>
        /// Only the first security configuration in the file is applied, and it is sent to the node
        /// passed in. Failures are reported here, so ForEachSpecificTargetNode sees only connection
        /// errors.
        /// </summary>
        private void ImportSecurityConfig(ICacheServer cacheServer, string serverName, byte[] userId, byte[] password)
        {
            string filePath;
            if (!TryGetConfigurationFile("security.ncconf", out filePath))
            {
                return;
            }

            try
            {
                SecurityConfig[] exportedConfigurations = LoadConfigurations<SecurityConfig>(filePath);
                if (exportedConfigurations == null)
                {
                    return;
                }

                SecurityConfig securityConfig = exportedConfigurations.FirstOrDefault();
                if (securityConfig == null)
                {
                    OutputProvider.WriteErrorLine("Error: No valid security configuration found in '{0}'.", filePath);
                    return;
                }

                cacheServer.UpdateSecurity(securityConfig, userId, password, false, false, false);
                OutputProvider.WriteLine("Security configuration imported successfully on server {0}:{1}.", serverName, Port);
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error importing Security configuration: {0}", ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// Reads the file under Path and saves its bytes on the node under the same file name. Read
        /// and save failures are reported here with the subject text rather than thrown.
        /// </summary>
        private void ImportConfigFile(ICacheServer cacheServer, string serverName, string subject, string fileName)
        {
            string filePath;
            if (!TryGetConfigurationFile(fileName, out filePath))
            {
                return;
            }

            try
            {
                cacheServer.SaveConfigurationFileContent(fileName, File.ReadAllBytes(filePath));
                OutputProvider.WriteLine("{0} configuration imported successfully on server {1}:{2}.", subject, serverName, Port);
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error importing {0} configuration: {1}", subject, ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// Reads the service configuration from the Windows or Linux file name, drops entries with
        /// empty keys and keys ToolsUtil marks as server-specific, and sends the rest to the node.
        /// </summary>
        private void ImportNCacheServiceConfig(ICacheServer cacheServer, string serverName, byte[] userId, byte[] password)
        {
            string filePath;
            if (!TryGetServiceConfigurationFile(out filePath))
            {
                return;
            }

            try
            {
                NCacheServiceConfig exportedConfig = DeserializeFromXml<NCacheServiceConfig>(filePath);
                if (exportedConfig == null || exportedConfig.Settings == null || exportedConfig.Settings.Length == 0)
                {
                    OutputProvider.WriteErrorLine("Error: No valid NCache Service configuration found in '{0}'.", filePath);
                    return;
                }

                // Keys that differ only in case make ToDictionary throw, and the catch below
                // reports that as an import error for this node.
                exportedConfig.AppSettings = exportedConfig.Settings
                    .Where(setting => !string.IsNullOrEmpty(setting.Key) && !ToolsUtil.IsServerSpecificServiceSetting(setting.Key))
                    .ToDictionary(setting => setting.Key, setting => setting.Value, StringComparer.OrdinalIgnoreCase);

                string keyName = null;
                Dictionary<string, string> settingsToApply = string.IsNullOrEmpty(keyName)
                    ? exportedConfig.AppSettings
                    : exportedConfig.AppSettings
                        .Where(setting => string.Equals(setting.Key, keyName, StringComparison.OrdinalIgnoreCase))
                        .ToDictionary(setting => setting.Key, setting => setting.Value, StringComparer.OrdinalIgnoreCase);

                if (settingsToApply.Count == 0)
                {
                    OutputProvider.WriteErrorLine("Error: Specified key '{0}' is not present in the exported NCache Service configuration.", keyName);
                    return;
                }

                // Both the dictionary and the array forms are rebuilt from the same filtered
                // settings, so they hold the same entries.
                NCacheServiceConfig configToApply = new NCacheServiceConfig
                {
                    AppSettings = settingsToApply,
                    Settings = settingsToApply
                        .Select(kvp => new AppSettingItem { Key = kvp.Key, Value = kvp.Value })
                        .ToArray()
                };

                // The return value shows whether every setting took effect at once; false adds the
                // restart notice after the success line.
                bool hotApplied = cacheServer.ApplyServiceConfig(configToApply, userId, password);

                OutputProvider.WriteLine("NCache Service configuration imported successfully on server {0}:{1}.", serverName, Port);
                if (!hotApplied)
                {
                    OutputProvider.WriteLine("One or more imported settings are not hot-applicable. A service and cache process restart is required for the changes to take effect.\n");
                }
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error importing NCache Service configuration: {0}", ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// Looks for the Windows file name, then the Linux file name. Only if neither exists does
        /// it call TryGetConfigurationFile with the Windows name, which checks again and prints the
        /// warning or error. The apply delegate makes the actual server call, so one method serves
        /// both the bridge and execution services.
        /// </summary>
        private void ImportInstalledServiceConfig(string serverName, string subject, string windowsFileName, string linuxFileName, Action<NCacheServiceConfig> apply)
        {
            string filePath = System.IO.Path.Combine(Path, windowsFileName);
            if (!File.Exists(filePath))
            {
                filePath = System.IO.Path.Combine(Path, linuxFileName);

                if (!File.Exists(filePath) && !TryGetConfigurationFile(windowsFileName, out filePath))
                {
                    return;
                }
            }

            try
            {
                NCacheServiceConfig exportedConfig = DeserializeFromXml<NCacheServiceConfig>(filePath);
                if (exportedConfig == null || exportedConfig.Settings == null || exportedConfig.Settings.Length == 0)
                {
                    OutputProvider.WriteErrorLine("Error: No valid {0} configuration found in '{1}'.", subject, filePath);
                    return;
                }

                // Duplicate keys ignoring case are resolved by keeping the last value. For
                // example, "A"=1 followed by "a"=2 gives {"A": "2"}, because the group key is the
                // first spelling seen.
                Dictionary<string, string> settingsToApply = exportedConfig.Settings
                    .Where(setting => !string.IsNullOrEmpty(setting.Key) && !ToolsUtil.IsServerSpecificServiceSetting(setting.Key))
                    .GroupBy(setting => setting.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Last().Value, StringComparer.OrdinalIgnoreCase);

                NCacheServiceConfig configToApply = new NCacheServiceConfig
                {
                    AppSettings = settingsToApply,
                    Settings = settingsToApply
                        .Select(kvp => new AppSettingItem { Key = kvp.Key, Value = kvp.Value })
                        .ToArray()
                };

                apply(configToApply);

                OutputProvider.WriteLine("{0} configuration imported successfully on server {1}:{2}.", subject, serverName, Port);
                // No hot-apply result is available here, so the restart hint is always printed
                // after success.
                OutputProvider.WriteLine("Restart the {0} on server {1} for the changes to take effect.\n", subject, serverName);
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error importing {0} configuration: {1}", subject, ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// Reads tls.ncconf and applies its settings to the node, then reminds the user about
        /// certificates when the setting refers to them.
        /// </summary>
        private void ImportTLSConfig(ICacheServer cacheServer, string serverName, byte[] userId, byte[] password)
        {
            string filePath;
            if (!TryGetConfigurationFile("tls.ncconf", out filePath))
            {
                return;
            }

            try
            {
                TLSInfo tlsInfo = DeserializeFromXml<TLSInfo>(filePath);
                if (tlsInfo == null)
                {
                    OutputProvider.WriteErrorLine("Error: No valid TLS configuration found in '{0}'.", filePath);
                    return;
                }

                // The protocol version is checked only when TLS is being enabled; a disabling
                // configuration is sent with whatever version was exported.
                if (tlsInfo.Enable && !IsValidProtocolVersion(tlsInfo.ProtocolVersion))
                {
                    OutputProvider.WriteErrorLine("Error: Invalid value for ProtocolVersion in the exported TLS configuration. Accepted values are: 'tls12' or 'auto'.");
                    return;
                }

                // The certificate password is encrypted before it is sent, together with the
                // caller's encrypted credentials.
                cacheServer.ApplyTLSConfiguration(tlsInfo.Enable, tlsInfo.IsMutualTls, tlsInfo.LeafCertPath,
                                                     EncryptionUtil.Encrypt(tlsInfo.Password), userId, password, tlsInfo.ProtocolVersion);

                OutputProvider.WriteLine("TLS configuration imported successfully on server {0}:{1}.", serverName, Port);

                // The reminder appears only when TLS is enabled and either mutual TLS or a leaf
                // certificate path is set.
                if (tlsInfo.Enable && (tlsInfo.IsMutualTls || !string.IsNullOrEmpty(tlsInfo.LeafCertPath)))
                {
                    OutputProvider.WriteLine("\nEnsure that the certificates referred to by the imported TLS configuration are present on this server. Place the corresponding root (trust anchor) certificate in <InstallDir>\\certs\\roots on every server node participating in TLS.");
                }
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error importing TLS configuration: {0}", ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// Accepts "tls12" or "auto" in any casing; null or empty is rejected.
        /// </summary>
        private bool IsValidProtocolVersion(string protocolVersion)
        {
            if (string.IsNullOrEmpty(protocolVersion))
            {
                return false;
            }

            return protocolVersion.Equals("tls12", StringComparison.OrdinalIgnoreCase)
                || protocolVersion.Equals("auto", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads bridge.ncconf, filters by Name, gives IDs and ConfigIDs their checks, then
        /// registers every remaining bridge on each target's bridge service.
        /// </summary>
        private void ImportBridgeConfig()
        {
            string filePath;
            if (!TryGetConfigurationFile("bridge.ncconf", out filePath))
            {
                return;
            }

            IBridgeServer bridgeServer = null;

            try
            {
                BridgeConfiguration[] exportedConfigurations = LoadConfigurations<BridgeConfiguration>(filePath);
                if (exportedConfigurations == null)
                {
                    return;
                }

                if (exportedConfigurations.Length == 0)
                {
                    OutputProvider.WriteErrorLine("Error: No valid bridge configuration found in '{0}'.", filePath);
                    return;
                }

                // When Type is Bridge, Name selects a bridge by ID, ignoring case.
                string bridgeName = Type == ConfigurationType.All ? null : Name;
                if (!string.IsNullOrEmpty(bridgeName))
                {
                    exportedConfigurations = exportedConfigurations
                        .Where(config => string.Equals(config.ID, bridgeName, StringComparison.OrdinalIgnoreCase))
                        .ToArray();

                    if (exportedConfigurations.Length == 0)
                    {
                        OutputProvider.WriteErrorLine("Error: Specified bridge '{0}' is not present in the exported configuration.", bridgeName);
                        return;
                    }
                }

                // A bridge without an ID is reported and then dropped by the filter below. A
                // missing ConfigID is generated once, before the target loop, so every target
                // receives the same ConfigID.
                foreach (BridgeConfiguration bridgeConfig in exportedConfigurations)
                {
                    if (string.IsNullOrEmpty(bridgeConfig.ID))
                    {
                        OutputProvider.WriteErrorLine("Error: Bridge ID is not specified in the exported configuration.");
                    }
                    else if (string.IsNullOrEmpty(bridgeConfig.ConfigID))
                    {
                        bridgeConfig.ConfigID = Guid.NewGuid().ToString();
                    }
                }

                exportedConfigurations = exportedConfigurations
                    .Where(config => !string.IsNullOrEmpty(config.ID))
                    .ToArray();

                // Each target gets its own bridge service connection, disposed in the finally
                // block even when the loop continues early.
                foreach (string targetServer in _targetServers)
                {
                    NCBridgeRPCService bridgeService = new NCBridgeRPCService(targetServer);
                    try
                    {
                        try
                        {
                            bridgeServer = bridgeService.GetBridgeServer(TimeSpan.FromSeconds(30));
                        }
                        catch (Exception getServerException)
                        {
                            OutputProvider.WriteErrorLine("Error: NCache Bridge Service could not be contacted on server '{0}'. {1}", targetServer, ToolsUtil.GetErrorDetail(getServerException));
                            // A continue inside try still runs the finally block, so the
                            // connection is disposed before the next target.
                            continue;
                        }

                        if (bridgeServer == null)
                        {
                            continue;
                        }

                        foreach (BridgeConfiguration bridgeConfig in exportedConfigurations)
                        {
                            try
                            {
                                OutputProvider.WriteLine("Creating bridge '{0}' on server '{1}'.", bridgeConfig.ID, targetServer);
                                // Each bridge has its own catch, so one failed registration does
                                // not stop the others on the same server.
                                bridgeServer.RegisterBridge(bridgeConfig, false);
                                OutputProvider.WriteLine("Bridge configuration for '{0}' imported successfully on server '{1}'.", bridgeConfig.ID, targetServer);
                            }
                            catch (Exception e)
                            {
                                OutputProvider.WriteErrorLine("Failed to import configuration of bridge '{0}' on server '{1}'.\nError detail : {2}", bridgeConfig.ID, targetServer, ToolsUtil.GetErrorDetail(e));
                            }
                        }
                    }
                    finally
                    {
                        bridgeService.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error importing Bridge configuration: {0}", ToolsUtil.GetErrorDetail(e));
            }
        }

        /// <summary>
        /// Expects deploy/&lt;cacheName&gt;/ under Path for each cache. When exactly one cache was
        /// imported and it has no subfolder, files placed directly in deploy are used. For example,
        /// with caches A and B imported and only deploy/A present, B gets nothing.
        /// </summary>
        private void CopyAssemblies(ICacheServer cacheServer)
        {
            string deployFolder = System.IO.Path.Combine(Path, "deploy");
            if (!Directory.Exists(deployFolder))
            {
                return;
            }

            foreach (string cacheName in _importedCacheNames)
            {
                try
                {
                    string cacheDeployFolder = System.IO.Path.Combine(deployFolder, cacheName);
                    Dictionary<string, byte[]> assemblies;

                    if (Directory.Exists(cacheDeployFolder))
                    {
                        assemblies = ReadAssemblyDirectory(cacheDeployFolder);
                    }
                    else if (_importedCacheNames.Count == 1)
                    {
                        assemblies = ReadAssemblyDirectory(deployFolder);
                    }
                    else
                    {
                        continue;
                    }

                    if (assemblies == null || assemblies.Count == 0)
                    {
                        continue;
                    }

                    // File names are recorded before copying, so ReportUndeployedProviders sees
                    // them even if copying to a node fails.
                    _deployedAssemblies[cacheName] = new HashSet<string>(assemblies.Keys, StringComparer.OrdinalIgnoreCase);

                    // Copies go only to the nodes where registration succeeded. An exception on
                    // one node jumps to the catch, skipping the remaining nodes for that cache but
                    // moving on to the next cache.
                    foreach (string node in _importedCacheNodes[cacheName])
                    {
                        WithNode(node, cacheServer, server =>
                        {
                            server.CopyAssemblies(cacheName, assemblies);
                            return true;
                        });

                        OutputProvider.WriteLine("Deployed {0} assembly(ies) for cache '{1}' on server '{2}'.", assemblies.Count, cacheName, node);
                    }
                }
                catch (Exception e)
                {
                    OutputProvider.WriteErrorLine("Error: Failed to deploy assemblies for cache '{0}': {1}", cacheName, ToolsUtil.GetErrorDetail(e));
                }
            }
        }

        /// <summary>
        /// Reads every top-level file, whatever its extension, keyed by file name ignoring case. A
        /// file that cannot be read is reported and left out, so the result may be empty but never
        /// null.
        /// </summary>
        private Dictionary<string, byte[]> ReadAssemblyDirectory(string path)
        {
            Dictionary<string, byte[]> assemblies = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

            foreach (string file in Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    assemblies[System.IO.Path.GetFileName(file)] = File.ReadAllBytes(file);
                }
                catch (Exception e)
                {
                    OutputProvider.WriteErrorLine("Error: Failed to read assembly '{0}': {1}", file, ToolsUtil.GetErrorDetail(e));
                }
            }

            return assemblies;
        }

        /// <summary>
        /// Runs the action against node. It reuses connectedServer when the names match ignoring
        /// case; otherwise it opens a fresh connection on the same Port and disposes it afterwards.
        /// Passing null for connectedServer always forces a fresh connection. Exceptions from
        /// connecting or from the action reach the caller after cleanup.
        /// </summary>
        private T WithNode<T>(string node, ICacheServer connectedServer, Func<ICacheServer, T> action)
        {
            if (connectedServer != null && string.Equals(node, _ncacheService.ServerName, StringComparison.OrdinalIgnoreCase))
            {
                return action(connectedServer);
            }

            NCacheRPCService nodeService = new NCacheRPCService(node) { Port = Port };
            ICacheServer nodeServer = null;

            try
            {
                nodeServer = nodeService.GetCacheServer(TimeSpan.FromSeconds(30), true);
                if (nodeServer == null)
                {
                    // A null server is turned into an exception so that callers' catch blocks
                    // report it like any other connection failure.
                    throw new Exception("NCache service could not be contacted on server '" + node + "'.");
                }

                return action(nodeServer);
            }
            finally
            {
                nodeServer?.Dispose();
                nodeService.Dispose();
            }
        }

        /// <summary>
        /// Runs the import once for every target with that node's connection and display name. A
        /// failure on one node is reported with the subject and the loop moves on.
        /// </summary>
        private void ForEachSpecificTargetNode(ICacheServer connectedServer, string subject, Action<ICacheServer, string> import)
        {
            foreach (string targetServer in _targetServers)
            {
                try
                {
                    WithNode(targetServer, connectedServer, server =>
                    {
                        import(server, targetServer);
                        return true;
                    });
                }
                catch (Exception e)
                {
                    OutputProvider.WriteErrorLine("Error importing {0} on server '{1}': {2}", subject, targetServer, ToolsUtil.GetErrorDetail(e));
                }
            }
        }

        /// <summary>
        /// Warns about each provider assembly the cache configuration names that has no deployed
        /// file with the same base name. Names are compared without extensions and ignoring case,
        /// so "Loader.dll" matches a deployed "loader.DLL". When no assemblies were deployed for
        /// the cache, every configured provider is reported.
        /// </summary>
        private void ReportUndeployedProviders(string cacheName, CacheServerConfig config)
        {
            if (!_deployedAssemblies.TryGetValue(cacheName, out HashSet<string> deployedAssemblies))
            {
                deployedAssemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            foreach (string assembly in GetConfiguredProviderAssemblies(config).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!deployedAssemblies.Any(file => string.Equals(System.IO.Path.GetFileNameWithoutExtension(file), System.IO.Path.GetFileNameWithoutExtension(assembly), StringComparison.OrdinalIgnoreCase)))
                {
                    OutputProvider.WriteWarning("Cache '{0}' uses provider assembly '{1}' which is missing from the exported package. Deploy the assembly to the target server or re-export without -DoNotExportModules.", cacheName, assembly);
                }
            }
        }

        /// <summary>
        /// Lazily yields the assembly names of providers that are active: the loader and conflict
        /// resolver when enabled, read-through and write-through providers when each is enabled,
        /// and custom dependency providers when enabled. The same name can appear more than once,
        /// so the caller removes duplicates.
        /// </summary>
        private IEnumerable<string> GetConfiguredProviderAssemblies(CacheServerConfig config)
        {
            CacheServerConfigSetting settings = config?.CacheSettings;
            if (settings == null)
            {
                yield break;
            }

            if (settings.CacheLoader != null && settings.CacheLoader.Enabled && settings.CacheLoader.Provider != null && !string.IsNullOrEmpty(settings.CacheLoader.Provider.AssemblyName))
            {
                yield return settings.CacheLoader.Provider.AssemblyName;
            }

            if (settings.ConflictResolver != null && settings.ConflictResolver.Enabled && settings.ConflictResolver.Provider != null && !string.IsNullOrEmpty(settings.ConflictResolver.Provider.AssemblyName))
            {
                yield return settings.ConflictResolver.Provider.AssemblyName;
            }

            // BackingSource itself has no enabled flag checked here; only its read-through and
            // write-through parts are tested.
            if (settings.BackingSource != null)
            {
                List<Provider> backingSourceProviders = new List<Provider>();

                if (settings.BackingSource.Readthru != null && settings.BackingSource.Readthru.Enabled && settings.BackingSource.Readthru.Providers != null)
                {
                    backingSourceProviders.AddRange(settings.BackingSource.Readthru.Providers);
                }

                if (settings.BackingSource.Writethru != null && settings.BackingSource.Writethru.Enabled && settings.BackingSource.Writethru.Providers != null)
                {
                    backingSourceProviders.AddRange(settings.BackingSource.Writethru.Providers);
                }

                foreach (Provider provider in backingSourceProviders)
                {
                    if (provider != null && !string.IsNullOrEmpty(provider.AssemblyName))
                    {
                        yield return provider.AssemblyName;
                    }
                }
            }

            if (settings.CustomDependency != null && settings.CustomDependency.Enabled && settings.CustomDependency.Providers != null)
            {
                foreach (Provider provider in settings.CustomDependency.Providers)
                {
                    if (provider != null && !string.IsNullOrEmpty(provider.AssemblyName))
                    {
                        yield return provider.AssemblyName;
                    }
                }
            }
        }

        /// <summary>
        /// For each target cache of a bridge, finds the nodes that host it, either from this run or
        /// from a live server. It rewrites the bridge's server list to those nodes, writes a
        /// BridgeConfig pointing at the bridge nodes into the cache configuration, and pushes it to
        /// every cache node.
        /// </summary>
        private void RebindBridgeTargetCaches(ICacheServer cacheServer, BridgeConfiguration bridge, string[] bridgeNodes, byte[] userId, byte[] password)
        {
            List<TargetCacheCofiguration> targetCaches = bridge.TargetCacheConfigList;
            if (targetCaches == null || targetCaches.Count == 0)
            {
                return;
            }

            // The bridge port is looked up once per bridge, before the loop, and shared by all its
            // target caches.
            int bridgePort = GetBridgeServerPort(bridgeNodes);

            foreach (TargetCacheCofiguration target in targetCaches)
            {
                if (target == null || string.IsNullOrEmpty(target.CacheID))
                {
                    continue;
                }

                // The entry is skipped when CacheID is empty, but the lookup below uses
                // ActualCacheName.
                string cacheName = target.ActualCacheName;
                string[] exportedCacheServers = (target.Servers ?? new BridgeServerInfo[0])
                    .Where(server => server != null && !string.IsNullOrEmpty(server.ServerName))
                    .Select(server => server.ServerName)
                    .ToArray();

                CacheServerConfig cacheConfig;
                string[] cacheNodes;

                // A cache imported in this run uses the nodes recorded for it; otherwise the
                // servers are asked, starting with the primary one.
                if (_importedCacheConfigs.TryGetValue(cacheName, out cacheConfig))
                {
                    cacheNodes = _importedCacheNodes[cacheName];
                }
                else if (!TryGetRegisteredCache(cacheServer, cacheName, exportedCacheServers, userId, password, out cacheConfig, out cacheNodes, out string failureReason))
                {
                    if (failureReason != null)
                    {
                        OutputProvider.WriteWarning("Cache '{0}' of bridge '{1}' could not be checked on '{2}' ({3}). Its bridge binding is left as exported.", cacheName, bridge.ID, _ncacheService.ServerName, failureReason);
                    }
                    else
                    {
                        OutputProvider.WriteWarning("Cache '{0}' of bridge '{1}' is not registered on '{2}'. Its bridge binding is left as exported and replication for it will not start until the cache is added to the bridge.", cacheName, bridge.ID, _ncacheService.ServerName);
                    }
                    continue;
                }

                // Priority follows list position: nodes ["a", "b"] give a priority 0 and b
                // priority 1.
                target.Servers = cacheNodes.Select((ip, index) => new BridgeServerInfo { ServerName = ip, Priority = index }).ToArray();
                target.IsConnected = true;

                cacheConfig.CacheSettings.Bridge = new BridgeConfig
                {
                    Id = bridge.ID,
                    Environment = target.Environment,
                    Status = target.Status,
                    Port = bridgePort,
                    Servers = bridgeNodes.Select((ip, index) => new BridgeServerInfo { ServerName = ip, Priority = index }).ToArray()
                };

                foreach (string cacheNode in cacheNodes)
                {
                    try
                    {
                        // null for the connection forces a new connection to each node, even the
                        // primary server.
                        WithNode(cacheNode, null, server =>
                        {
                            server.ConfigureBridgeToCache(cacheConfig, userId, password, true, false);
                            server.HotApplyBridgeReplicator(cacheName, false, null, false);
                            return true;
                        });

                        OutputProvider.WriteLine("Cache '{0}' on server '{1}' bound to bridge '{2}'.", cacheName, cacheNode, bridge.ID);
                    }
                    catch (Exception e)
                    {
                        OutputProvider.WriteErrorLine("Warning: Failed to bind cache '{0}' on server '{1}' to bridge '{2}': {3}", cacheName, cacheNode, bridge.ID, ToolsUtil.GetErrorDetail(e));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the port reported by the first bridge node that answers. Connection errors are
        /// ignored so the next node is tried; if none answers, the default bridge TCP port is
        /// returned.
        /// </summary>
        private int GetBridgeServerPort(string[] bridgeNodes)
        {
            foreach (string bridgeNode in bridgeNodes)
            {
                NCBridgeRPCService bridgeService = new NCBridgeRPCService(bridgeNode);
                try
                {
                    IBridgeServer bridgeServer = bridgeService.GetBridgeServer(TimeSpan.FromSeconds(30));
                    if (bridgeServer != null)
                    {
                        return bridgeServer.GetBridgeServerPort();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    bridgeService.Dispose();
                }
            }

            return BridgeConfigurationManager.NCacheTcpPort;
        }

        /// <summary>
        /// Tries the primary server first, then the exported servers, with duplicates removed
        /// ignoring case. The first candidate that returns a configuration with at least one node
        /// wins. If none does, failureReason holds the message of the last exception seen, or null
        /// when no candidate threw, which the caller reads as the cache not being registered.
        /// </summary>
        private bool TryGetRegisteredCache(ICacheServer cacheServer, string cacheName, IEnumerable<string> exportedServers, byte[] userId, byte[] password, out CacheServerConfig config, out string[] nodes, out string failureReason)
        {
            config = null;
            nodes = new string[0];
            failureReason = null;

            foreach (string candidateServer in new[] { _ncacheService.ServerName }.Concat((exportedServers ?? Enumerable.Empty<string>()).Where(server => !string.IsNullOrEmpty(server))).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    CacheServerConfig cacheServerConfig = WithNode(candidateServer, cacheServer, server => server.GetNewConfiguration(cacheName, userId, password));
                    if (cacheServerConfig == null)
                    {
                        continue;
                    }

                    string[] cacheNodes = GetCacheNodes(cacheServerConfig, candidateServer);
                    if (cacheNodes.Length == 0)
                    {
                        continue;
                    }

                    config = cacheServerConfig;
                    nodes = cacheNodes;
                    failureReason = null;
                    return true;
                }
                catch (Exception e)
                {
                    failureReason = e.Message;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the deployment's node IPs when there are any. Otherwise, as for a cache with no
        /// deployment list, the result is the single server it was found on.
        /// </summary>
        private string[] GetCacheNodes(CacheServerConfig config, string foundOnServer)
        {
            if (config.CacheDeployment != null && config.CacheDeployment.Servers != null && config.CacheDeployment.Servers.NodesList != null && config.CacheDeployment.Servers.NodesList.Count > 0)
            {
                return config.CacheDeployment.Servers.NodesList.Cast<ServerNode>().Select(node => node.IP).ToArray();
            }

            return new[] { foundOnServer };
        }

        /// <summary>
        /// Search order is the Windows file name, then the Linux one. The last call rechecks the
        /// Windows name only to print the missing-file warning or error and return false.
        /// </summary>
        private bool TryGetServiceConfigurationFile(out string filePath)
        {
            filePath = System.IO.Path.Combine(Path, ToolsUtil.WindowsServiceConfigFileName);
            if (File.Exists(filePath))
            {
                return true;
            }

            filePath = System.IO.Path.Combine(Path, ToolsUtil.LinuxServiceConfigFileName);
            if (File.Exists(filePath))
            {
                return true;
            }

            return TryGetConfigurationFile(ToolsUtil.WindowsServiceConfigFileName, out filePath);
        }

        /// <summary>
        /// A missing file is a warning under All, so other types continue, and an error when that
        /// single type was requested. Either way the result is false and the caller returns.
        /// </summary>
        private bool TryGetConfigurationFile(string fileName, out string filePath)
        {
            filePath = System.IO.Path.Combine(Path, fileName);
            if (File.Exists(filePath))
            {
                return true;
            }

            if (Type == ConfigurationType.All)
            {
                OutputProvider.WriteWarning("'{0}' not found at {1}. Skipping.", fileName, Path);
            }
            else
            {
                OutputProvider.WriteErrorLine("Error: '{0}' not found at {1}.", fileName, Path);
            }

            return false;
        }

        /// <summary>
        /// Returns null after reporting a load exception, an empty array when the builder produces
        /// no configuration, and otherwise only the objects of type T.
        /// </summary>
        private T[] LoadConfigurations<T>(string filePath) where T : class
        {
            try
            {
                ConfigurationBuilder builder = new ConfigurationBuilder(filePath);
                builder.RegisterRootConfigurationObject(typeof(T));
                builder.ReadConfiguration();

                if (builder.Configuration == null)
                {
                    return new T[0];
                }

                return builder.Configuration.OfType<T>().ToArray();
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine("Error: Unable to load configuration from '{0}'. {1}", filePath, ToolsUtil.GetErrorDetail(e));
                return null;
            }
        }

        /// <summary>
        /// DTDs are ignored and no resolver is set, so external references in the file are not
        /// resolved. Read and parse exceptions go to the caller's catch.
        /// </summary>
        private T DeserializeFromXml<T>(string filePath) where T : class
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(File.ReadAllText(filePath)))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                return serializer.Deserialize(xmlReader) as T;
            }
        }

        /// <summary>
        /// All the work runs here, and ProcessRecord is empty, so the import runs once per
        /// invocation whatever the pipeline input. The assembly resolver is hooked and
        /// OutputProvider set before ImportCacheConfiguration, because every step writes through
        /// OutputProvider.
        /// </summary>
        protected override void BeginProcessing()
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;

                OutputProvider = new ToolsOutput.PowerShellOutputConsole(this);
                TOOLNAME = "Import-Configuration";

                ImportCacheConfiguration();
            }
            catch (Exception e)
            {
                OutputProvider.WriteErrorLine(e);
            }
        }

        protected override void ProcessRecord()
        {
        }

        /// <summary>
        /// Fills this instance's parameter properties from command-line arguments when the class is
        /// used outside PowerShell; the parser receives the instance by reference as an object.
        /// </summary>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object parameters = this;
            CommandLineArgumentParser.CommandLineParser(ref parameters, args);
        }
    }
}
