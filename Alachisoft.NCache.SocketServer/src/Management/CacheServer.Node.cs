/*
 * Answers management calls about the node itself: process ids, host and network details, port
 * probes, security and TLS settings, log-file browsing and licence registration. The node's own
 * service and its caches run in this process, so their process id is this process's id. The bridge
 * and execution daemons are found by scanning /proc for a program inside this installation's
 * folder. Every log-file call resolves its path through LogFolderPath, which keeps it inside the
 * installation's log-files folder. Licence info is rebuilt and stored in _licenseInfo on each
 * request for the latest info and after activation or registration; the cached accessor builds it
 * the first time.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Communication.Secure;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Management.Management;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.Runtime.Exceptions;
using Alachisoft.NCache.Security;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// The management calls about the node itself: its host, its network, its services'
    /// processes, its log files and its licence registration.
    /// </summary>
    public partial class CacheServer
    {
        /// <summary>The daemons of the node's other services, by the names the tools ask for them by.</summary>
        private static readonly (string Service, string Daemon, string DisplayName)[] s_services =
        {
            (TlsRestartUtility.BridgeServiceProcessKey, "Alachisoft.NCache.BridgeDaemon", "NCache Bridge Service"),
            (TlsRestartUtility.ExecutionServiceProcessKey, "Alachisoft.NCache.LoaderDaemon", "NCache Execution Service"),
        };

        /// <summary>
        /// Null until GetServerLicenseInfo first runs on this instance; GetCachedServerLicenseInfo
        /// returns it afterwards.
        /// </summary>
        private ServerLicenseInfo _licenseInfo;

        public int GetCacheProcessID(string cacheId)
        {
            // A running cache lives in this process, so its id is this process's id; a cache that
            // is not running gives 0.
            return IsRunning(cacheId) ? Environment.ProcessId : 0;
        }

        public int GetServiceProcessID(string serviceName)
        {
            // Names are compared ignoring case, and an unknown service name gives 0.
            if (string.Equals(serviceName, "NCacheSvc", StringComparison.OrdinalIgnoreCase))
                return Environment.ProcessId;
            foreach (var service in s_services)
                if (string.Equals(service.Service, serviceName, StringComparison.OrdinalIgnoreCase))
                    return FindProcess(service.Daemon);
            return 0;
        }

        /// <summary>The address the node's cluster channels bind to; null when the settings name none.</summary>
        public string ClusterIP
        {
            // The null-conditional call keeps a missing address as null instead of throwing.
            get { return ServiceConfiguration.BindToClusterIP?.ToString(); }
        }

        public string RestartBridgeService(byte[] userId, byte[] password)
        {
            return NodeServiceRestarter.RestartBridgeService(this);
        }

        public string RestartExecutionService(byte[] userId, byte[] password)
        {
            return NodeServiceRestarter.RestartExecutionService();
        }

        public bool Authorize(byte[] userId, byte[] password)
        {
            string failureReason;
            // failureReason is discarded; only the yes-or-no result goes back.
            return NodeSecurityProvider.NodeSecurity.Authorize(EncryptionUtil.Decrypt(userId), EncryptionUtil.Decrypt(password), null, out failureReason);
        }

        public SecurityConfig GetSecurityMap()
        {
            string path = Path.Combine(AppUtil.InstallDir, "config", "security.ncconf");
            // A missing file, or a file from which no SecurityConfig is read, gives an empty
            // SecurityConfig rather than null.
            if (!File.Exists(path)) return new SecurityConfig();
            ConfigurationBuilder builder = new ConfigurationBuilder(path);
            builder.RegisterRootConfigurationObject(typeof(SecurityConfig));
            builder.ReadConfiguration();
            return builder.Configuration?.OfType<SecurityConfig>().FirstOrDefault() ?? new SecurityConfig();
        }

        public void ReloadSrvcConfig()
        {
            ServiceConfiguration.Load();
        }

        public string GetHostName()
        {
            return Dns.GetHostName();
        }

        public OSInfo GetOSPlatform()
        {
            // Any platform other than Windows is reported as UNIX.
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? OSInfo.WINDOWS : OSInfo.UNIX;
        }

        public Hashtable DetectNICs()
        {
            Hashtable nics = new Hashtable();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                        nics[address.Address.ToString()] = nic.Name;
            return nics;
        }

        public bool IsPortAvailable(int port, string cacheName)
        {
            // Binds on all interfaces, so the port counts as taken if anything holds it. Stop runs
            // in finally on both paths, so the probe itself never keeps the port.
            TcpListener probe = new TcpListener(IPAddress.Any, port);
            try
            {
                probe.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                probe.Stop();
            }
        }

        public bool IsJavaHomeSet()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("JAVA_HOME"));
        }

        public string[] GetFullFileNamesFromPath(string path)
        {
            return Directory.GetFiles(LogFolderPath(path));
        }

        public string[] GetDirectoryNamesFromPath(string path)
        {
            return Directory.GetDirectories(LogFolderPath(path));
        }

        public byte[] ReadFileContentToByteArray(string path)
        {
            return File.ReadAllBytes(LogFolderPath(path));
        }

        public TLSInfo GetTLSConfig(byte[] encryptedUserName, byte[] encryptedPassword)
        {
            SslProtocols protocols = SslConfiguration.SslProtocols;
            return new TLSInfo
            {
                Enable = SslConfiguration.SslConnectionEnabled,
                IsMutualTls = SslConfiguration.IsMutualTls,
                LeafCertPath = SslConfiguration.LeafCertPath,
                Password = SslConfiguration.LeafCertPassword,
                ProtocolVersion = protocols == SslProtocols.Tls12 ? "tls12" : protocols == SslProtocols.Tls13 ? "tls13" : "auto",
            };
        }

        public void ApplyTLSConfiguration(bool enable, bool isMutualTls, string leafCertificatePath, byte[] leafCertificatePassword, byte[] encryptedUserName, byte[] encryptedPassword, string protocolVersion)
        {
            // Of the TLS settings, only the certificate password arrives encrypted; it is
            // decrypted here, and protocolVersion is passed on as given.
            TLSRegistrationHelper.ConfigureTLS(enable, isMutualTls, leafCertificatePath, EncryptionUtil.Decrypt(leafCertificatePassword), protocolVersion);
        }

        public bool IsDevOrClientInstallation()
        {
            return InstallationTypeProvider.Provider.IsDeveloperInstallation || InstallationTypeProvider.Provider.IsClientInstallation;
        }

        public ServerLicenseInfo GetServerLicenseInfo(bool getLatestInfo)
        {
            // Builds fresh info on every call, whatever getLatestInfo says, and stores it for the
            // cached accessor.
            return _licenseInfo = new ServerLicenseInfo(throwException: false);
        }

        public ServerLicenseInfo GetCachedServerLicenseInfo()
        {
            return _licenseInfo ?? GetServerLicenseInfo(false);
        }

        public string ActivateNCache(string key, string authCode, bool reactivation, bool manualActivation, string environment, int clients, string registrationAs, string licenseDuration = "standard", bool recurring = false)
        {
            string message = LicensingHelper.ActivateNCache(key, authCode, reactivation, manualActivation, environment, clients, registrationAs, licenseDuration, recurring);
            // The info is refreshed after activation so that the cached copy reflects the new
            // licence; the helper's message is what is returned.
            GetServerLicenseInfo(true);
            return message;
        }

        public string RegisterNCacheEvaluation(string key, string registeredTo, string email, string registrationAs, string expiryDate)
        {
            string message = LicensingHelper.RegisterNCacheEvaluation(key, null, null, registrationAs);
            GetServerLicenseInfo(true);
            return message;
        }

        /// <summary>The path in the node's log folder (the folder itself when empty); a ManagementException for one outside it.</summary>
        private static string LogFolderPath(string path)
        {
            // Example: with root "<install>/log-files", "a/b.log" is accepted, while "../config"
            // resolves outside the root and throws. The appended separator stops a sibling such as
            // "log-files-old" from passing a plain prefix check.
            string root = Path.GetFullPath(Path.Combine(AppUtil.InstallDir, "log-files"));
            string full = string.IsNullOrEmpty(path) ? root : Path.GetFullPath(Path.Combine(root, path));
            if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ManagementException("'" + path + "' is not in the log folder of this node.");
            return full;
        }

        /// <summary>The first process run from the daemon's program (its executable or its dll) of this installation; 0 when none runs.</summary>
        private static int FindProcess(string daemon)
        {
            // Without /proc, as on Windows, every daemon reports 0.
            if (!Directory.Exists("/proc")) return 0;
            string installDir = Path.GetFullPath(AppUtil.InstallDir) + Path.DirectorySeparatorChar;
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                // Only numeric entries under /proc are processes.
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    // cmdline separates a process's arguments with NUL characters. The daemon
                    // matches either as its executable's name or as its .dll.
                    foreach (string arg in File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0'))
                    {
                        if (Path.GetFileName(arg) != daemon && Path.GetFileName(arg) != daemon + ".dll") continue;
                        // A relative argument is resolved against the process's working directory,
                        // read from its cwd link, with "/" used when the link cannot be resolved.
                        string program = Path.GetFullPath(arg, new DirectoryInfo(Path.Combine(dir, "cwd")).LinkTarget ?? "/");
                        // The trailing separator on installDir means the same daemon run from
                        // another installation is not matched.
                        if (program.StartsWith(installDir, StringComparison.Ordinal)) return pid;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return 0;
        }
    }
}
