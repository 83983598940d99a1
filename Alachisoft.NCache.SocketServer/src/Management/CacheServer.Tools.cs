/*
 * Serves the management calls of the PowerShell cmdlets; many only forward to other CacheServer
 * members, ServiceConfiguration, the licensing helper or the cache running here. Service settings
 * are written into the appSettings of the service's XML file, then the configuration is reloaded
 * and the perfmon settings are applied again; the bridge and execution services only get their
 * files written, for their next start. Endpoint mappings go to server-endpoints.ncconf, logs and
 * memory dumps are listed and read from the log folder, and a heartbeat is posted over HTTP to the
 * cloud licensing host. Activation, deactivation and evaluation registration each ask for the
 * license info again after the helper returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Licensing.Response;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Security;
using Newtonsoft.Json;

namespace Alachisoft.NCache.Management
{
    /// <summary>The management calls only the PowerShell cmdlets make.</summary>
    public partial class CacheServer
    {
        public string GetClusterIP()
        {
            // Falls back to the management bind address when no cluster IP is configured; null
            // when neither is set.
            return ServiceConfiguration.BindToClusterIP?.ToString() ?? GetBindIP();
        }

        public bool IsSecurityEnabled()
        {
            // security.ncconf is read again, so a change of the node's security counts from the next call.
            CacheXMLAuthorizationProvider.LoadSecurity();
            return CacheXMLAuthorizationProvider.isSecurityEnabled();
        }

        /// <summary>
        /// Ports, bind addresses and the services' enable switches are read when the service
        /// starts; every other setting is read again at once.
        /// </summary>
        public bool ApplyServiceConfig(string key, string value, byte[] userId, byte[] password)
        {
            // Wraps the pair in a one-entry configuration, so both overloads share the write, the
            // reload and the restart rule of the return value.
            return ApplyServiceConfig(new Common.Config.NCacheServiceConfig { AppSettings = new Dictionary<string, string> { { key, value } } }, userId, password);
        }

        /// <summary>As the one-key overload, for every setting of the configuration.</summary>
        public bool ApplyServiceConfig(Common.Config.NCacheServiceConfig config, byte[] userId, byte[] password)
        {
            // The path is built from both the Windows and the Linux file names; a missing file
            // throws before anything is written.
            string path = ServiceConfiguration.ConfigurationPath(ServiceConfiguration.WindowsServiceFile, ServiceConfiguration.LinuxServiceFile);
            if (!File.Exists(path))
                throw new ManagementException("The service's configuration file " + path + " was not found.");
            WriteSettings(path, config.AppSettings);

            // The reload must follow the write so that ApplyPerfmonSettings sees the new value;
            // turning perfmon on starts the logger here without a restart.
            ServiceConfiguration.Load();
            ApplyPerfmonSettings();
            // True only when no key needs a restart. A key ending in Port, containing Bind or
            // containing '.Enable' gives false; 'NCacheServer.PerfmonEnable' has no dot right
            // before Enable, so it gives true, which fits its hot application just above.
            return !config.AppSettings.Keys.Any(key => key.EndsWith("Port", StringComparison.OrdinalIgnoreCase) || key.Contains("Bind", StringComparison.OrdinalIgnoreCase)
                || key.Contains(".Enable", StringComparison.OrdinalIgnoreCase));
        }

        public void SetPublicIPConfiguration(string publicIP, byte[] userId, byte[] password)
        {
            // The restart flag is dropped: the value is written and reloaded either way.
            ApplyServiceConfig("NCacheServer.PublicIP", publicIP, userId, password);
        }

        public void UpdateServerMappingConfig(string internalEndPoints, string externalEndPoints)
        {
            // Each argument is 'ip:port1,port2,...'; e.g. 'ipA:9800,9801' and 'ipB:19800,19801'
            // map 9800 to 19800 and 9801 to 19801, by position. An argument with no colon throws
            // IndexOutOfRangeException at [1].
            string[] internalEndPoint = internalEndPoints.Split(':');
            string[] externalEndPoint = externalEndPoints.Split(':');
            string[] internalPorts = internalEndPoint[1].Split(',');
            string[] externalPorts = externalEndPoint[1].Split(',');
            // The port lists must pair one to one, or nothing is written.
            if (internalPorts.Length != externalPorts.Length)
                throw new ManagementException("Ranges for internal and external endpoints are not equal.");

            string path = Path.Combine(CacheConfigManager.ConfigDirectory, "server-endpoints.ncconf");
            XmlDocument doc = new XmlDocument();
            // A missing file starts from an empty configuration root.
            if (File.Exists(path))
                doc.Load(path);
            else
                doc.AppendChild(doc.CreateElement("configuration"));
            XmlElement endPoints = (XmlElement)doc.DocumentElement.SelectSingleNode("server-end-points")
                ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("server-end-points"));
            for (int i = 0; i < internalPorts.Length; i++)
            {
                XmlElement mapping = null;
                // An entry with the same private IP and port is updated in place, so mapping a
                // port again replaces its public endpoint instead of adding another; with several
                // matches the last one is used.
                foreach (XmlElement e in endPoints.SelectNodes("end-point"))
                    if (e.GetAttribute("private-ip") == internalEndPoint[0] && e.GetAttribute("private-port") == internalPorts[i].Trim()) mapping = e;
                if (mapping == null)
                    mapping = (XmlElement)endPoints.AppendChild(doc.CreateElement("end-point"));
                mapping.SetAttribute("private-ip", internalEndPoint[0]);
                mapping.SetAttribute("private-port", internalPorts[i].Trim());
                mapping.SetAttribute("public-ip", externalEndPoint[0]);
                mapping.SetAttribute("public-port", externalPorts[i].Trim());
            }
            doc.Save(path);
        }

        /// <summary>Sets each key's value in the appSettings of the configuration file, adding the keys it lacks.</summary>
        private static void WriteSettings(string path, IDictionary<string, string> settings)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement appSettings = (XmlElement)doc.DocumentElement.SelectSingleNode("appSettings")
                ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("appSettings"));
            foreach (KeyValuePair<string, string> setting in settings)
            {
                XmlElement add = null;
                // Keys match ignoring case, so 'ncacheserver.port' updates an existing
                // 'NCacheServer.Port' entry and keeps that entry's key casing.
                foreach (XmlElement e in appSettings.SelectNodes("add"))
                    if (string.Equals(e.GetAttribute("key"), setting.Key, StringComparison.OrdinalIgnoreCase)) add = e;
                if (add == null)
                {
                    // A key not yet present is appended at the end of appSettings.
                    add = (XmlElement)appSettings.AppendChild(doc.CreateElement("add"));
                    add.SetAttribute("key", setting.Key);
                }
                add.SetAttribute("value", setting.Value);
            }
            doc.Save(path);
        }

        public Config.NewDom.CacheServerConfig GetNewConfiguration(string cacheId, byte[] userId, byte[] password)
        {
            return GetNewConfiguration(cacheId);
        }

        public void CopyAssemblies(string cacheId, string assemblyFileName, byte[] buffer)
        {
            // Only the file-name part of assemblyFileName is used by the dictionary overload,
            // which writes into the cache's deploy folder.
            CopyAssemblies(cacheId, new Dictionary<string, byte[]> { { assemblyFileName, buffer } });
        }

        public void CopyAssemblies(string cacheId, string assemblyFileName, byte[] buffer, string assemblyType)
        {
            // assemblyType is not used: every file goes to the same deploy folder.
            CopyAssemblies(cacheId, assemblyFileName, buffer);
        }

        public void UnRegisterTLS(byte[] encryptedUserName, byte[] encryptedPassword)
        {
            Util.TLSRegistrationHelper.UnRegisterTLS();
        }

        /// <summary>
        /// Posts the heartbeat (this machine's processors) as JSON to /acs/heartbeat of the cloud
        /// licensing host; the licensing service answers from its own records.
        /// </summary>
        public HeartbeatResponse SendForcedHeartbeat()
        {
            // Only the processor count is set on the request.
            var request = new Alachisoft.NCache.Licensing.Request.HeartbeatRequest { NumServerCPU = Environment.ProcessorCount };
            using (var client = new HttpClient())
            using (var content = new StringContent(request.Serialize(), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage reply = client.PostAsync(AppUtil.GetCloudHost().TrimEnd('/') + "/acs/heartbeat", content).GetAwaiter().GetResult())
            {
                // The body is read whatever the status code; an empty or whitespace body yields a
                // default HeartbeatResponse instead of a parse error.
                string body = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return string.IsNullOrWhiteSpace(body) ? new HeartbeatResponse() : JsonConvert.DeserializeObject<HeartbeatResponse>(body);
            }
        }

        public FileMetaInfo[] GetCacheLogList(string cacheName)
        {
            // A cache's logs are told apart by the 'name_' prefix, e.g. 'mycache_' for 'mycache',
            // ignoring case; a null or empty name lists every file of the folder.
            string folder = LogFolderPath(null);
            if (!Directory.Exists(folder)) return new FileMetaInfo[0];
            return new DirectoryInfo(folder).GetFiles()
                .Where(f => string.IsNullOrEmpty(cacheName) || f.Name.StartsWith(cacheName + "_", StringComparison.OrdinalIgnoreCase))
                .Select(f => new FileMetaInfo { FileName = f.Name, DateCreated = f.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"), Size = f.Length })
                .ToArray();
        }

        public IDictionary<string, string> GetCacheLogs(IList<string> fileNames)
        {
            // With no names given, every file of the log list is read.
            if (fileNames == null || fileNames.Count == 0)
                fileNames = GetCacheLogList(null).Select(f => f.FileName).ToList();
            Dictionary<string, string> logs = new Dictionary<string, string>();
            foreach (string name in fileNames)
            {
                try
                {
                    // Sharing ReadWrite and Delete lets a log still being written be opened; a
                    // file that fails is returned as 'ERROR: message' under its name instead of
                    // failing the whole call.
                    using (FileStream stream = new FileStream(LogFolderPath(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream))
                        logs[name] = reader.ReadToEnd();
                }
                catch (Exception e)
                {
                    logs[name] = "ERROR: " + e.Message;
                }
            }
            return logs;
        }

        public FileMetaInfo[] GetMemoryDumpList()
        {
            string folder = LogFolderPath("dumps");
            if (!Directory.Exists(folder)) return new FileMetaInfo[0];
            return new DirectoryInfo(folder).GetFiles()
                .Select(f => new FileMetaInfo { FileName = f.Name, DateCreated = f.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"), Size = f.Length / (1024 * 1024) })
                .ToArray();
        }

        public bool RemoveMemoryDump(string fileName)
        {
            // Path.GetFileName drops any folders from the name, so only a file directly in the
            // dumps folder can be removed.
            string path = LogFolderPath(Path.Combine("dumps", Path.GetFileName(fileName ?? "")));
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        public string DeactivateNCache(string key, bool manualDeactivation)
        {
            string message = Util.LicensingHelper.DeactivateNCache(key, manualDeactivation);
            // The license info is asked for again right after the change, as activation and
            // evaluation registration do below.
            GetServerLicenseInfo(true);
            return message;
        }

        /// <summary>Initialized client processes (those with a client id), by the address they connect from.</summary>
        public ClientLicense[] LoadClientLicensingInformation(string ipAddress)
        {
            // Connections without a client id are skipped, and each address counts its distinct
            // client ids: e.g. three connections from one address with ids a, a and b give
            // Licenses = 2.
            return SocketServer.ConnectionManager.ConnectedClients
                .Where(c => c.ClientID != null && (string.IsNullOrEmpty(ipAddress) || c.ClientIP == ipAddress))
                .GroupBy(c => c.ClientIP)
                .Select(g => new ClientLicense { IpAddress = g.Key, Licenses = g.Select(c => c.ClientID).Distinct().Count() })
                .ToArray();
        }

        public System.Collections.ArrayList GetActiveNodes(string cacheId)
        {
            Caching.Cache cache = GetCacheInstanceIgnoreReplica(cacheId, null, null, false, false, false, null, false);
            // Unlike the calls through RunningCache, an unknown cache gives an empty list, and a
            // cache that isn't running isn't rejected.
            return cache?.ActiveServers ?? new System.Collections.ArrayList();
        }

        public void PausePersistence(string cacheId)
        {
            // RunningCache throws a ManagementException when the cache isn't running here.
            RunningCache(cacheId).PausePersistence();
        }

        public void ResumePersistence(string cacheId)
        {
            RunningCache(cacheId).ResumePersistence();
        }

        public string ActivateNCache(string key, string authCode, bool reactivation, bool manualActivation, string environment, int clients, string registrationAs, string licenseDuration, bool recurring, bool local, string installTypeAsEnv)
        {
            string message = Util.LicensingHelper.ActivateNCache(key, authCode, reactivation, manualActivation, environment, clients, registrationAs, licenseDuration, recurring, local, installTypeAsEnv);
            GetServerLicenseInfo(true);
            return message;
        }

        public string RegisterNCacheEvaluation(string key, string offlineCode, string installType, string registerAs, string installCode, bool local, string installTypeAsEnv)
        {
            // local is accepted but not passed on to the helper.
            string message = Util.LicensingHelper.RegisterNCacheEvaluation(key, offlineCode, installType, registerAs, installCode, installTypeAsEnv);
            GetServerLicenseInfo(true);
            return message;
        }

        public Config.NewDom.CacheServerConfig[] GetCacheServerConfiguration(byte[] userId, byte[] password)
        {
            return CacheConfigManager.GetConfiguredCaches();
        }

        public Dictionary<string, Dictionary<string, byte[]>> GetAssembliesForAllCaches(List<string> cacheNames)
        {
            // One entry per name; a duplicate name makes ToDictionary throw ArgumentException, and
            // a cache without a deploy folder maps to an empty dictionary.
            return cacheNames.ToDictionary(name => name, GetAssemblies);
        }

        public SecurityConfig GetSecurityMap(byte[] userId, byte[] password)
        {
            return GetSecurityMap();
        }

        public Common.Config.NCacheServiceConfig GetNCacheServiceConfig(byte[] userId, byte[] password)
        {
            return ServiceConfiguration.GetConfiguration(ServiceConfiguration.WindowsServiceFile, ServiceConfiguration.LinuxServiceFile);
        }

        public Common.Config.NCacheServiceConfig GetBridgeServiceConfig(byte[] userId, byte[] password)
        {
            return ServiceConfiguration.GetConfiguration(WindowsBridgeServiceFile, LinuxBridgeServiceFile, "bridge");
        }

        public Common.Config.NCacheServiceConfig GetExecutionServiceConfig(byte[] userId, byte[] password)
        {
            return ServiceConfiguration.GetConfiguration(WindowsExecutionServiceFile, LinuxExecutionServiceFile, "loader");
        }

        public void ApplyBridgeServiceConfig(Common.Config.NCacheServiceConfig config, byte[] userId, byte[] password)
        {
            ApplyInstalledServiceConfig(config, WindowsBridgeServiceFile, LinuxBridgeServiceFile, "bridge", "NCache Bridge Service");
        }

        public void ApplyExecutionServiceConfig(Common.Config.NCacheServiceConfig config, byte[] userId, byte[] password)
        {
            ApplyInstalledServiceConfig(config, WindowsExecutionServiceFile, LinuxExecutionServiceFile, "loader", "NCache Execution Service");
        }

        /// <summary>Writes the settings into the configuration file of a service installed beside this one; it reads them when it starts.</summary>
        private static void ApplyInstalledServiceConfig(Common.Config.NCacheServiceConfig config, string windowsFileName, string linuxFileName, string folder, string displayName)
        {
            // Unlike ApplyServiceConfig, nothing is reloaded and no restart flag is returned: the
            // other service reads the file at its own start.
            string path = ServiceConfiguration.ConfigurationPath(windowsFileName, linuxFileName, folder);
            if (!File.Exists(path))
                throw new ManagementException(displayName + " is not installed on this node: " + path + " was not found.");
            WriteSettings(path, config.AppSettings);
        }

        public ServerLicenseInfo GetServerLicenseInfo(byte[] userId, byte[] password, bool getLatestInfo)
        {
            return GetServerLicenseInfo(getLatestInfo);
        }

        /// <summary>
        /// The Windows service and the Linux daemon of each companion service have different
        /// assembly names, so both are handed to ConfigurationPath.
        /// </summary>
        private const string WindowsBridgeServiceFile = "Alachisoft.NCache.BridgeService.dll", LinuxBridgeServiceFile = "Alachisoft.NCache.BridgeDaemon.dll";
        private const string WindowsExecutionServiceFile = "Alachisoft.NCache.ExecutionService.dll", LinuxExecutionServiceFile = "Alachisoft.NCache.LoaderDaemon.dll";
    }
}
