/*
 * Exports a cache server's configuration into a new folder under a target directory.
 * BeginProcessing sets up output and calls GetCacheConfiguration. That method validates Path,
 * names and creates the export folder, connects to the server over RPC, encrypts any credentials,
 * and then writes export-info followed by each section that Type selects. Path is overwritten with
 * the export folder, so every later writer and the deploy subfolders target it. ExportVersionInfo
 * must run first because it fills _serverOperatingSystem, which later picks the service config
 * file names. Section writers either throw, which stops the remaining sections, or report and
 * continue, and each method below follows one of these two policies.
 */
namespace Alachisoft.NCache.Automation.ToolsParametersBase
{
    using System.IO;
    using System.Management;
    using System.Management.Automation;
    using System.Text;
    using System.Xml;
    using Alachisoft.NCache.Automation.ToolsOutput;
    using Alachisoft.NCache.Automation.Util;
    using Alachisoft.NCache.Common;
    using Alachisoft.NCache.Common.Config;
    using Alachisoft.NCache.Common.Configuration;
    using Alachisoft.NCache.Common.Exceptions;
    using Alachisoft.NCache.Management;
    using Alachisoft.NCache.Licensing.DOM;
    using Alachisoft.NCache.Config.NewDom;
    using Alachisoft.NCache.ServiceControl;
    using Alachisoft.NCache.Management.ServiceControl;
    using Alachisoft.NCache.Management.Management;
    using Alachisoft.NCache.Tools.Common;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Xml.Serialization;
    using System.Linq;
    using System;

    [Cmdlet(VerbsData.Export, "Configuration")]
    public class ExportConfigurationBase : ExportConfigurationParameters, IConfiguration
    {
        /// <summary>
        /// Built with an empty server name. GetCacheConfiguration assigns ServerName and Port
        /// before connecting, and disposes the service in its finally block.
        /// </summary>
        private readonly NCacheRPCService _ncacheService = new NCacheRPCService(string.Empty);
        /// <summary>
        /// Filled from the server's license info by ExportVersionInfo. It stays empty when no
        /// license info comes back, and GetServiceConfigFileName then falls back to inspecting the
        /// settings.
        /// </summary>
        private string _serverOperatingSystem = string.Empty;
        /// <summary>
        /// Filled only when every cache is exported. The names are then passed to
        /// GetAssembliesForAllCaches to fetch each cache's modules.
        /// </summary>
        private readonly List<string> _allCacheNames = new List<string>();
        /// <summary>
        /// Holds the export folder name set by SetProperties, for example "ncexport-node1-demo" for
        /// server "node1", Type Cache and Name "demo".
        /// </summary>
        private string _configFolder;

        /// <summary>
        ///  Validates the target path and prints the logo.
        /// </summary>
        /// <returns>True if initialized properly otherwise false.</returns>
        public bool ValidateParameters()
        {
            // A relative path is rejected before anything is printed or created, so the logo
            // appears only when the export will proceed.
            if (!Common.AppUtil.IsFullPath(Path))
            {
                OutputProvider.WriteErrorLine("Error: Invalid path specified.");
                return false;
            }
            ToolsUtil.PrintLogo(OutputProvider, printLogo, TOOLNAME);

            return true;
        }

        /// <summary>
        /// Sets the name of the export folder
        /// </summary>
        private void SetProperties()
        {
            string serverName = !string.IsNullOrEmpty(Server) ? Server : Environment.MachineName;
            // The name suffix is added only for Cache or Bridge exports. With Type All, Security
            // and the like, a given Name does not change the folder name.
            string cacheNamePart = (Type == Tools.Common.ConfigurationType.Bridge || Type == Tools.Common.ConfigurationType.Cache) && !string.IsNullOrEmpty(Name)
                ? "-" + Name
                : "";

            _configFolder = "ncexport-" + serverName + cacheNamePart;
        }

        private void CreateDirectoryStructure()
        {
            if (!string.IsNullOrEmpty(Path))
            {
                // Path is replaced by the combined folder, so every later WriteXmlToFile,
                // ExportConfigFile and deploy write lands inside it. CreateDirectory does nothing
                // if the folder already exists.
                Path = System.IO.Path.Combine(Path, _configFolder);
                Directory.CreateDirectory(Path);
            }
        }

        /// <summary>
        /// method to export the cache configuration
        /// </summary>
        public void GetCacheConfiguration()
        {
            ICacheServer cacheServer = null;
            try
            {
                if (!ValidateParameters())
                {
                    return;
                }
                SetProperties();
                CreateDirectoryStructure();

                // A port of -1 means none was chosen. It resolves to the TCP or HTTP management
                // port, depending on the transport the RPC service uses.
                if (Port == -1)
                {
                    Port = _ncacheService.UseTcp ? CacheConfigManager.NCacheTcpPort : CacheConfigManager.HttpPort;
                }
                _ncacheService.ServerName = !string.IsNullOrEmpty(Server) ? Server : Environment.MachineName;
                _ncacheService.Port = Port;
                byte[] userIdEncrypted = null;
                byte[] passwordEncrypted = null;
                try
                {
                    // The connection waits up to 30 seconds. A TLS failure prints the whole
                    // exception and any other failure prints a generic message; both return early,
                    // and the finally block still disposes the service.
                    cacheServer = _ncacheService.GetCacheServer(TimeSpan.FromSeconds(30), true);
                }
                catch (TLSException ex)
                {
                    OutputProvider.WriteErrorLine($"Error: {ex}");
                    return;
                }
                catch (Exception)
                {
                    OutputProvider.WriteErrorLine("Error: NCache service could not be contacted on the server.");
                    return;
                }

                // Credentials are encrypted only when both are given. Otherwise null arrays go to
                // every section, and the server handles the request without credentials.
                if (!string.IsNullOrEmpty(UserId) && !string.IsNullOrEmpty(Password))
                {
                    userIdEncrypted = EncryptionUtil.Encrypt(UserId);
                    passwordEncrypted = EncryptionUtil.Encrypt(Password);
                }

                if (cacheServer != null)
                {
                    // The version must be exported before the configurations, because it sets
                    // _serverOperatingSystem, which decides the service config file names.
                    ExportVersionInfo(cacheServer);
                    ExportConfigurations(cacheServer, userIdEncrypted, passwordEncrypted);
                }
            }
            catch (Exception e)
            {
                // An exception from any section that throws (a missing cache or bridge, or an
                // unusable Path) ends the whole export. Files already written stay on disk.
                OutputProvider.WriteErrorLine("Error: {0}", e.Message);
            }
            finally
            {
                _ncacheService.Dispose();
                if (cacheServer != null)
                {
                    cacheServer.Dispose();
                }
            }
        }

        private void ExportConfigurations(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            // With Type All every block below runs in this order. A throw from ExportCacheConfig,
            // such as when no caches are found, skips all later sections.
            bool fetchAll = Type == Tools.Common.ConfigurationType.All;

            OutputProvider.WriteLine("Saving configuration to '{0}'.\n", Path);

            if (fetchAll || Type == Tools.Common.ConfigurationType.Cache)
            {
                ExportCacheConfig(cacheServer, userId, password);
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.Security)
            {
                ExportSecurityConfig(cacheServer, userId, password);
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.NCacheService)
            {
                ExportNCacheServiceConfig(cacheServer, userId, password);
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.TLS)
            {
                ExportTLSConfig(cacheServer, userId, password);
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.BridgeService)
            {
                ExportBridgeServiceConfig(cacheServer, userId, password);
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.ExecutionService)
            {
                ExportExecutionServiceConfig(cacheServer, userId, password);
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.Monitoring)
            {
                // These files are fetched and written as raw bytes under their server file names,
                // with no parsing.
                ExportConfigFile(cacheServer, "Monitoring", "monitoring.ncconf");
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.OpenTelemetry)
            {
                ExportConfigFile(cacheServer, "OpenTelemetry", "otel.ncconf");
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.Alerts)
            {
                ExportConfigFile(cacheServer, "Alerts", "alerts.xml");
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.EmailTemplate)
            {
                ExportConfigFile(cacheServer, "Email Template", "emails-template.xml");
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.PostActions)
            {
                ExportConfigFile(cacheServer, "Post Actions", "post-actions.ncconf");
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.Resp)
            {
                ExportConfigFile(cacheServer, "RESP", "resp.ncconf");
            }

            if (fetchAll || Type == Tools.Common.ConfigurationType.Bridge )
            {
                // Bridge export opens its own connection to the bridge service and does not use
                // cacheServer.
                ExportBridgeConfig(userId, password);
            }
        }

        private void ExportConfigFile(ICacheServer cacheServer, string subject, string fileName)
        {
            // A missing or empty file only produces a warning, so an All export continues with the
            // next section.
            byte[] fileContent = cacheServer.GetConfigurationFileContent(fileName);

            if (fileContent == null || fileContent.Length == 0)
            {
                OutputProvider.WriteWarning("'" + fileName + "' not found on the server. Skipping.");
                return;
            }

            if (string.IsNullOrEmpty(Path))
            {
                throw new ManagementException("Cannot locate target directory for writing configuration.");
            }

            File.WriteAllBytes(System.IO.Path.Combine(Path, fileName), fileContent);

            OutputProvider.WriteLine("  {0} configuration saved successfully.", subject);
        }

        /// <summary>
        /// Creates Cache Configuration
        /// </summary>
        /// <param name="cacheServer"></param>
        private void ExportCacheConfig(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            List<CacheServerConfig> cacheServerConfigis = new List<CacheServerConfig>();
            // With Type All any Name is ignored and the else branch exports every registered
            // cache.
            string cacheName = Type == Tools.Common.ConfigurationType.All ? null : Name;

            if (!string.IsNullOrEmpty(cacheName))
            {

                // An unknown cache returns null, which is turned into an exception.
                // GetCacheConfiguration catches it, so the remaining sections are skipped.
                CacheServerConfig cacheConfig = cacheServer.GetNewConfiguration(cacheName, userId, password);
                if (cacheConfig == null)
                {
                    throw new Exception($"Specified cache '{cacheName}' is not registered on the server.");
                }
                OutputProvider.WriteLine("Creating configuration for cache '{0}' registered on server '{1}:{2}'.", cacheName, _ncacheService.ServerName, _ncacheService.Port);

                cacheServerConfigis.Add(cacheConfig);
                // A single cache is written as the bare builder XML with no <configuration>
                // wrapper. The all-caches branch goes through SaveConfiguration, which adds the
                // wrapper.
                ConfigurationBuilder builder = new ConfigurationBuilder(cacheServerConfigis.ToArray());
                builder.RegisterRootConfigurationObject(typeof(CacheServerConfig));
                WriteXmlToFile("config.ncconf", builder.GetXmlString());

                OutputProvider.WriteLine("  Cache configuration saved successfully.");

                if (!DoNotExportModules)
                {
                    Dictionary<string, byte[]> assemblies = cacheServer.GetAssemblies(cacheName);
                    CopyAssemblies(assemblies);
                }
            }
            else
            {
                CacheServerConfig[] servers = cacheServer.GetCacheServerConfiguration(userId, password);
                if (servers == null || servers.Length == 0)
                {
                    throw new Exception("No configured cache(s) found on the server.");
                }
                OutputProvider.WriteLine("Creating configuration for caches registered on server '{0}:{1}'.", _ncacheService.ServerName, _ncacheService.Port);
                // Cleared first so names from an earlier call do not leak into this assembly
                // request.
                _allCacheNames.Clear();
                foreach (CacheServerConfig configuration in servers)
                {
                    cacheServerConfigis.Add(configuration);
                    _allCacheNames.Add(configuration.Name);
                }
                SaveConfiguration("config.ncconf", cacheServerConfigis.ToArray());
                
                if (!DoNotExportModules)
                {
                    // The server returns a map of cache name to (file name to bytes). It is
                    // written into one deploy subfolder per cache.
                    Dictionary<string, Dictionary<string, byte[]>> assemblies = cacheServer.GetAssembliesForAllCaches(_allCacheNames);
                    CopyAssembliesForAllCaches(assemblies);
                }
                
                OutputProvider.WriteLine("  Cache configuration saved successfully.");
            }
        }

        /// <summary>
        ///  Export the NCache version
        /// </summary>
        /// <param name="cacheServer">The cache server instance</param>
        private void ExportVersionInfo(ICacheServer cacheServer)
        {
            try
            {
                // Any failure in this method is reported as a warning and the export goes on.
                // _serverOperatingSystem then keeps whatever value it held, which is empty on a
                // first run.
                var licenseInfo = cacheServer.GetServerLicenseInfo(false);
                
                string installationVersion = licenseInfo?.InstallationVersion;
                _serverOperatingSystem = licenseInfo != null ? licenseInfo.GetOS : string.Empty;
                // The version can be null when the version string is missing or unparsed, and the
                // Version element is then left null.
                Version version = ExportInfo.GetVersion(installationVersion);

                ExportInfo exportinfo = new ExportInfo
                {
                    NCacheVersion = installationVersion,
                    Version = version != null ? version.ToString() : null ,
                    Server = _ncacheService.ServerName,
                    ExportDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };

                string xml = SerializeToXml(exportinfo);
                WriteXmlToFile("export-info.ncconf", xml);
                OutputProvider.WriteLine($"Exporting the configuration of NCache {installationVersion} on server '{_ncacheService.ServerName}:{_ncacheService.Port}'.");
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine("Warning: Failed to export the NCache version: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Creates Security Configuration
        /// </summary>
        /// <param name="cacheServer"></param>
        private void ExportSecurityConfig(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            // A null security map writes nothing and prints nothing.
            SecurityConfig securityMap = cacheServer.GetSecurityMap(userId, password);
            if (securityMap != null)
            {
                SaveSingleConfiguration("security.ncconf", securityMap, typeof(SecurityConfig));
                OutputProvider.WriteLine("  Security configuration saved successfully.");
            }
        }

        private void ExportNCacheServiceConfig(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            NCacheServiceConfig serviceConfig = cacheServer.GetNCacheServiceConfig(userId, password);
            if (serviceConfig != null)
            {
                // The file name is chosen here, before SaveServiceConfiguration filters the
                // settings, so the OS check in IsLinuxServiceConfiguration sees the unfiltered
                // Settings.
                SaveServiceConfiguration(serviceConfig, GetServiceConfigFileName(serviceConfig), "NCache Service");
            }
        }

        private void ExportBridgeServiceConfig(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            // The lambda defers the server call so that ExportInstalledServiceConfig can catch its
            // failures. The file name, by contrast, is computed at once from
            // _serverOperatingSystem.
            ExportInstalledServiceConfig(
                "NCache Bridge Service",
                () => cacheServer.GetBridgeServiceConfig(userId, password),
                ToolsUtil.GetBridgeServiceConfigFileName(_serverOperatingSystem));
        }

        private void ExportExecutionServiceConfig(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            ExportInstalledServiceConfig(
                "NCache Execution Service",
                () => cacheServer.GetExecutionServiceConfig(userId, password),
                ToolsUtil.GetExecutionServiceConfigFileName(_serverOperatingSystem));
        }

        /// <summary>
        /// Unlike the cache and bridge exports, this method reports a missing service or a failure
        /// and never rethrows, so an All export always reaches the sections after it.
        /// </summary>
        private void ExportInstalledServiceConfig(
            string subject,
            Func<NCacheServiceConfig> getConfig,
            string fileName)
        {
            try
            {
                NCacheServiceConfig serviceConfig = getConfig();
                if (serviceConfig == null)
                {
                    OutputProvider.WriteErrorLine("Error: {0} is not installed on server '{1}'. Its configuration is not exported.", subject, _ncacheService.ServerName);
                    return;
                }

                SaveServiceConfiguration(serviceConfig, fileName, subject);
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(
                    "Error: Failed to export the {0} configuration from server '{1}': {2}",
                    subject,
                    _ncacheService.ServerName,
                    ToolsUtil.GetErrorDetail(ex));
            }
        }

        private void SaveServiceConfiguration(NCacheServiceConfig serviceConfig, string fileName, string subject)
        {
            // AppSettings takes precedence. It is converted into AppSettingItem entries, which
            // replace Settings, minus every key that ToolsUtil.IsServerSpecificServiceSetting
            // flags. Only when AppSettings is null are the existing Settings filtered the same
            // way.
            if (serviceConfig.AppSettings != null)
            {
                serviceConfig.Settings = serviceConfig.AppSettings
                    .Where(kvp => !ToolsUtil.IsServerSpecificServiceSetting(kvp.Key))
                    .Select(kvp => new AppSettingItem { Key = kvp.Key, Value = kvp.Value })
                    .ToArray();
            }
            else if (serviceConfig.Settings != null)
            {
                serviceConfig.Settings = serviceConfig.Settings
                    .Where(setting => !ToolsUtil.IsServerSpecificServiceSetting(setting.Key))
                    .ToArray();
            }

            string xml = SerializeToXml(serviceConfig);
            WriteXmlToFile(fileName, xml);
            OutputProvider.WriteLine("  " + subject + " configuration saved successfully.");
        }

        private string GetServiceConfigFileName(NCacheServiceConfig serviceConfig)
        {
            if (!string.IsNullOrEmpty(_serverOperatingSystem))
            {
                return ToolsUtil.GetServiceConfigFileName(_serverOperatingSystem);
            }

            // When the OS is unknown, a config whose Settings contain
            // NCacheServer.LinuxAdminGroups is treated as Linux and anything else as Windows.
            return IsLinuxServiceConfiguration(serviceConfig)
                ? ToolsUtil.LinuxServiceConfigFileName
                : ToolsUtil.WindowsServiceConfigFileName;
        }

        private bool IsLinuxServiceConfiguration(NCacheServiceConfig serviceConfig)
        {
            // A config with only AppSettings and null Settings returns false here, so it is named
            // as a Windows service file.
            if (serviceConfig == null || serviceConfig.Settings == null)
            {
                return false;
            }

            return serviceConfig.Settings.Any(setting => string.Equals(setting.Key, "NCacheServer.LinuxAdminGroups", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Creates TLS Configuration
        /// </summary>
        /// <param name="cacheServer"></param>
        private void ExportTLSConfig(ICacheServer cacheServer, byte[] userId, byte[] password)
        {
            TLSInfo tlsInfo = cacheServer.GetTLSConfig(userId, password);

            if (tlsInfo != null)
            {
                string xml = SerializeToXml(tlsInfo);

                WriteXmlToFile("tls.ncconf", xml);

                OutputProvider.WriteLine("  TLS configuration saved successfully.");
            }
        }

        private void ExportBridgeConfig(byte[] userId, byte[] password)
        {
            IBridgeServer bridgeServerInstance = null;
            // The bridge connection targets the same server as the cache export, falling back to
            // the local machine when Server is empty.
            NCBridgeRPCService bridgeService = new NCBridgeRPCService(!string.IsNullOrEmpty(Server) ? Server : Environment.MachineName);
            try
            {
                // A connection failure is printed and the method returns without throwing. Bridge
                // is the last section, so nothing after it is skipped either way.
                bridgeServerInstance = bridgeService.GetBridgeServer(TimeSpan.FromSeconds(30));
            }
            catch (Exception)
            {
                OutputProvider.WriteErrorLine("Error: NCache Bridge Service could not be contacted on the server.");
                return;
            }

            if (bridgeServerInstance != null)
            {
                // As with caches, Type All ignores Name and exports every bridge.
                string bridgeName = Type == Tools.Common.ConfigurationType.All ? null : Name;

                if (!string.IsNullOrEmpty(bridgeName))
                {
                    var bridgeConfig = bridgeServerInstance.GetBridgeConfiguration(bridgeName);

                    if (bridgeConfig != null)
                    {
                        // The runtime type of the returned object is registered as the XML root.
                        SaveSingleConfiguration("bridge.ncconf", bridgeConfig, bridgeConfig.GetType());
                        OutputProvider.WriteLine("  Bridge configuration for '{0}' saved successfully.", bridgeName);
                    }
                    else
                    {
                        // This is thrown to GetCacheConfiguration, which prints the message as the
                        // export's error.
                        throw new Exception($"Specified bridge '{bridgeName}' is not registered on the server.");
                    }
                }
                else
                {
                    var bridgesConfig = bridgeServerInstance.GetAllBridgesConfiguration();
                    if (bridgesConfig != null && bridgesConfig.Length > 0)
                    {
                        // Several bridges are written inside one <configuration> wrapper, in the
                        // same way as the all-caches file.
                        SaveConfiguration("bridge.ncconf", bridgesConfig);
                        OutputProvider.WriteLine("  Bridge configurations saved successfully.");
                    }
                    else
                    {
                        throw new Exception("No configured bridge(s) found on the server.");
                    }
                }
            }
        }

        /// <summary>
        /// Writes one object as the builder's XML, with no wrapper element.
        /// </summary>
        private void SaveSingleConfiguration(string fileName, object configObject, Type targetType)
        {
            var builder = new ConfigurationBuilder(new object[] { configObject });
            builder.RegisterRootConfigurationObject(targetType);
            WriteXmlToFile(fileName, builder.GetXmlString());
        }

        public void SaveConfiguration(string fileName, object[] configuration)
        {
            StringBuilder config = new StringBuilder();
            config.AppendLine("<configuration>");
            // The root type is taken from the first element, so every element must share that
            // type. A null or empty array still writes an empty <configuration></configuration>
            // file.
            if (configuration != null && configuration.Length > 0)
            {
                ConfigurationBuilder builder = new ConfigurationBuilder(configuration);
                builder.RegisterRootConfigurationObject(configuration[0].GetType());
                config.Append(builder.GetXmlString());
            }
            config.AppendLine("</configuration>");
            WriteXmlToFile(fileName, config.ToString());
        }

        private string SerializeToXml<T>(T configObject)
        {
            // The serializer is built for the static type T, not for the object's runtime type.
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XmlSerializerNamespaces xsNamespace = new XmlSerializerNamespaces();
            // Mapping an empty prefix to an empty namespace stops the serializer from adding its
            // default xsi and xsd namespace declarations to the root element.
            xsNamespace.Add(string.Empty, string.Empty);

            XmlWriterSettings xmlSettings = new XmlWriterSettings { Encoding = Encoding.UTF8, Indent = true, OmitXmlDeclaration = false };

            // A plain StringWriter reports UTF-16, and XmlWriter copies that encoding into the XML
            // declaration. Utf8StringWriter makes the declaration say UTF-8, which matches how
            // WriteXmlToFile saves the text.
            using (StringWriter stringWriter = new Utf8StringWriter())
            using (XmlWriter xmlTxtWriter = XmlWriter.Create(stringWriter, xmlSettings))
            {
                serializer.Serialize(xmlTxtWriter, configObject, xsNamespace);
                return stringWriter.ToString();
            }
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
    
        /// <summary>
        /// Writing xml content to file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="xml"></param>
        private void WriteXmlToFile(string fileName, string xml)
        {
            if (string.IsNullOrEmpty(Path))
            {
                throw new ManagementException("Cannot locate target directory for writing configuration.");
            }

            // Any existing file with the same name is overwritten.
            File.WriteAllText(System.IO.Path.Combine(Path, fileName), xml, Encoding.UTF8);
        }

        /// <summary>
        /// Copies assemblies to the "deploy" directory.
        /// </summary>
        public void CopyAssemblies(Dictionary<string, byte[]> assemblies)
        {
            // Nothing to copy means no deploy folder is created.
            if (assemblies == null || assemblies.Count == 0)
            {
                return;
            }

            string deployPath = System.IO.Path.Combine(Path, "deploy");
            Directory.CreateDirectory(deployPath);
            foreach (var asm in assemblies)
            {
                try
                {
                    string assemblyPath = System.IO.Path.Combine(deployPath, asm.Key);
                    // Names that resolve outside deploy, such as "..\x.dll" or a rooted path
                    // (Path.Combine returns a rooted second argument unchanged), are skipped. A
                    // failure on one assembly only warns, and the loop moves on to the next.
                    if (!IsInsideFolder(deployPath, assemblyPath))
                    {
                        OutputProvider.WriteErrorLine("Warning: Skipping assembly '" + asm.Key + "': file name resolves outside the deploy folder.");
                        continue;
                    }
                    File.WriteAllBytes(assemblyPath, asm.Value);
                }
                catch (Exception ex)
                {
                    OutputProvider.WriteErrorLine("Warning: Failed to copy assembly '" + asm.Key + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Copies assemblies for all caches to their respective folders in the "deploy" directory.
        /// </summary>
        /// <param name="cachesWithAssemblies">Dictionary of CacheName -> (AssemblyName -> Content)</param>
        public void CopyAssembliesForAllCaches(Dictionary<string, Dictionary<string, byte[]>> cachesWithAssemblies)
        {
            if (cachesWithAssemblies == null || cachesWithAssemblies.Count == 0)
            {
                return;
            }

            string baseDeployPath = System.IO.Path.Combine(Path, "deploy");
            Directory.CreateDirectory(baseDeployPath);

            foreach (var cacheEntry in cachesWithAssemblies)
            {
                string cacheName = cacheEntry.Key;
                var assemblies = cacheEntry.Value;

                if (assemblies == null || assemblies.Count == 0)
                {
                    continue;
                }

                // Create cache-specific folder: deploy/cachename/
                string cacheDeployPath = System.IO.Path.Combine(baseDeployPath, cacheName ?? string.Empty);
                // A null or empty cache name combines to deploy itself, which IsInsideFolder
                // rejects because the result must be longer than the base. Such entries are
                // skipped.
                if (!IsInsideFolder(baseDeployPath, cacheDeployPath))
                {
                    OutputProvider.WriteErrorLine($"Warning: Skipping assemblies for cache '{cacheName}': cache name resolves outside the deploy folder.");
                    continue;
                }
                Directory.CreateDirectory(cacheDeployPath);

                foreach (var assembly in assemblies)
                {
                    try
                    {
                        string assemblyPath = System.IO.Path.Combine(cacheDeployPath, assembly.Key);
                        // Each assembly name is checked against its own cache folder, so a name
                        // cannot step into a sibling cache's folder.
                        if (!IsInsideFolder(cacheDeployPath, assemblyPath))
                        {
                            OutputProvider.WriteErrorLine($"Warning: Skipping assembly '{assembly.Key}' for cache '{cacheName}': file name resolves outside the deploy folder.");
                            continue;
                        }
                        File.WriteAllBytes(assemblyPath, assembly.Value);
                    }
                    catch (Exception ex)
                    {
                        OutputProvider.WriteErrorLine($"Warning: Failed to copy assembly '{assembly.Key}' for cache '{cacheName}': {ex.Message}");
                    }
                }
            }
        }

        private static bool IsInsideFolder(string baseFolder, string candidatePath)
        {
            // The base path gets a trailing separator so that a sibling such as "deploy2" cannot
            // pass as inside "deploy". For example, base C:\out\deploy becomes C:\out\deploy\, and
            // candidate C:\out\deploy\..\x.dll resolves to C:\out\x.dll, which fails the prefix
            // test. The comparison is ordinal, so it is case-sensitive.
            string basePath = System.IO.Path.GetFullPath(baseFolder);
            if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }
            string fullPath = System.IO.Path.GetFullPath(candidatePath);
            // The length test excludes the base folder itself, which would otherwise match its own
            // prefix.
            return fullPath.StartsWith(basePath, StringComparison.Ordinal) && fullPath.Length > basePath.Length;
        }

        /// <summary>
        ///  Executes first time when cmdlet is run.
        /// </summary>
        protected override void BeginProcessing()
        {
			try
            {

            // The assembly resolver is attached before any configuration types are loaded by the
            // export.
            AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.GetAssembly;

            OutputProvider = new PowerShellOutputConsole(this);
            // TOOLNAME must be set before GetCacheConfiguration, because ValidateParameters passes
            // it to PrintLogo.
            TOOLNAME = "Export-Configuration";
            // The whole export runs once in BeginProcessing, so objects arriving on the pipeline
            // do not start further exports.
            GetCacheConfiguration();
            }
            catch (Exception ex)
            {
                OutputProvider.WriteErrorLine(ex);
            }
        }

        /// <summary>
        /// ProcessRecord method.
        /// </summary>
        protected override void ProcessRecord()
        {
        }

        /// <summary>
        /// Command Line Parser from Command Line string
        /// </summary>
        /// <param name="args">arguments provided from command prompt</param>
        public void InitializeCommandLinePrameters(string[] args)
        {
            object pThis = this; //This for Powershell Version
            // This instance is handed to the shared parser as an object reference, and the parser
            // reads its options from args.
            CommandLineArgumentParser.CommandLineParser(ref pThis, args);
        }

    }
}
