/*
 * Holds the cache service's settings as static properties that start at built-in defaults and are
 * overwritten by Load from the service's XML configuration file. GetConfiguration locates the file
 * for the current OS, deserializes it and builds a case-insensitive key-to-value map. Load keeps
 * that map and runs each property through Str, Int, Double or Bool, which add the NCacheServer.
 * prefix and fall back to the value passed in. EnsureLoaded loads only when nothing has been
 * loaded yet, and LoadBindToClusterIp calls it before picking a bind address. The licence timing
 * properties are get-only and Load does not touch them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using Alachisoft.NCache.Common.Config;

namespace Alachisoft.NCache.Common.Util
{
    /// <summary>
    /// Settings of the cache service, read from the appSettings of its configuration file
    /// (install folder bin/service/&lt;assembly&gt;.config); each key is the setting's name after the
    /// service prefix below.
    /// A setting that is absent or unreadable keeps its default.
    /// </summary>
    public static class ServiceConfiguration
    {
        /// <summary>
        /// These are assembly names whose configuration files sit beside them as
        /// &lt;name&gt;.config; ConfigurationPath picks the first on Windows and the second
        /// elsewhere.
        /// </summary>
        public const string WindowsServiceFile = "Alachisoft.NCache.Service.dll";
        public const string LinuxServiceFile = "Alachisoft.NCache.Daemon.dll";
        /// <summary>
        /// Str puts this before every name, so Port is read from the key NCacheServer.Port.
        /// </summary>
        private const string Prefix = "NCacheServer.";

        /// <summary>
        /// Null until the first Load and never null afterwards, even when no file was found, which
        /// is what EnsureLoaded tests.
        /// </summary>
        private static IDictionary<string, string> s_settings;

        /// <summary>
        /// These values can be read before any load; EnsureLoaded or Load must run first for values
        /// from the file to appear.
        /// </summary>
        public static int Port { get; private set; } = 9800;
        public static int ManagementPort { get; private set; } = 8250;
        public static int GetLoaderServicePort { get; private set; } = 8270;
        /// <summary>
        /// Null means no address was configured; LoadBindToClusterIp then picks one from the
        /// network interfaces.
        /// </summary>
        public static IPAddress BindToClusterIP { get; private set; }
        public static int MaxPendingConnections { get; private set; } = 100;

        /// <summary>
        /// Null unless set; Load keeps the earlier value when the key is absent or holds only
        /// whitespace.
        /// </summary>
        public static string AdminUserName { get; private set; }
        public static string AdminUserPassword { get; private set; }
        public static bool UseCredentialsCache { get; private set; } = true;

        public static bool EnableRespServer { get; private set; }
        public static bool LogClientEvents { get; private set; }
        public static bool EnableSnmpMonitoring { get; private set; }
        public static int SnmpListenersInfoPort { get; private set; } = 8256;
        public static bool EnablePrometheusMonitoring { get; private set; }
        public static int MetricServerPort { get; private set; } = 8257;
        public static int MetricServerPersistanceInterval { get; private set; } = 60;
        /// <summary>Port of the service's HTTP endpoints (health, liveness, readiness, metrics).</summary>
        public static int ServiceHttpPort { get; private set; } = 8258;
        /// <summary>Port of the monitoring calls the monitor makes.</summary>
        public static int MonitorServerPort { get; private set; } = 9803;

        public static bool PerfmonEnable { get; private set; }
        public static int PerfmonInterval { get; private set; } = 300;
        public static bool PerfmonArchive { get; private set; }
        public static bool PublishCountersToCacheHost { get; private set; }

        public static bool EnableGCDuringStateTransfer { get; private set; }
        public static int GCThreshold { get; private set; } = 1024;
        /// <summary>
        /// Read as a double with the invariant culture, so 12.5 is accepted and 12,5 falls back to
        /// the default.
        /// </summary>
        public static double StateTransferDataSizePerSecond { get; private set; } = 10;
        public static int ModuleStateTransferBufferSize { get; private set; } = 1024 * 1024;
        public static int DelayInRestartCacheSplitBrain { get; private set; } = 30000;

        public static int CollectionChunkSize { get; private set; } = 1024 * 1024;
        public static int NotificationEventInterval { get; private set; } = 10;
        public static int GeneratePeriodicSyncTokenInterval { get; private set; } = 60;
        public static int QueueSizeCheckingInterval { get; private set; } = 10;
        public static int BridgeOperationFailureRetries { get; private set; } = 3;
        /// <summary>
        /// It has no initializer, so it is 0 unless configured.
        /// </summary>
        public static int CacheLoaderStartupDelay { get; private set; }

        public static int ExtensibleDependencyMgrWorkers { get; private set; } = 4;
        public static int ExtensibleDependencyMgrMaxWorkerTime { get; private set; } = 30000;
        public static int ExtensibleDependencyAtomicEvaluationThreshold { get; private set; } = 50;

        public static bool IsSizeAutoExpansionEnabled { get; private set; }
        public static int PersistenceThreadsCount { get; private set; } = 4;
        public static int PersistenceBatchItemCount { get; private set; } = 1000;
        public static int PersistenceStoreBucketsCount { get; private set; } = 1000;
        public static int PersistenceGenQueueMarkerOpsCount { get; private set; } = 1000;
        public static int LoadingThreadsCount { get; private set; } = 4;
        public static int LoadingFailureRetryJobInterval { get; private set; } = 60;
        public static int LoadBucketRetries { get; private set; } = 3;
        public static int LoadBucketRetryInterval { get; private set; } = 10;
        public static int LiteDBCheckpointSize { get; private set; } = 1000;
        public static int MSSQLStoreDataRetentionTime { get; private set; } = 24;
        public static int MSSQLStoreCleanupInterval { get; private set; } = 60;

        /// <summary>Minutes between TLS leaf renewal checks; null leaves the watcher's default.</summary>
        public static TimeSpan? CertRenewalInterval { get; private set; }

        // Licence timings are fixed, not read from the settings, so no setting can stretch a licence check.
        /// <summary>Milliseconds between the licence monitor's checks.</summary>
        public static double LicenseCheckInterval { get; } = 60 * 60 * 1000;
        /// <summary>How long a licence mode is reused before it is checked again: minutes when EnableLicenseInterval, else hours.</summary>
        public static bool EnableLicenseInterval { get; }
        /// <summary>
        /// Because EnableLicenseInterval has no initializer and is never assigned, it is false and
        /// this 1 counts as one hour.
        /// </summary>
        public static int LicenseInterval { get; } = 1;
        /// <summary>Hours past a heartbeat interval after which its heartbeats count as skipped.</summary>
        public static int SkippedHeartbeatThresholdInterval { get; } = 24;
        /// <summary>Whether activations that allow it renew themselves.</summary>
        public static bool AutoRenewal { get; private set; } = true;

        /// <summary>Reads the service's configuration file unless it has been read already.</summary>
        public static void EnsureLoaded()
        {
            // A missing file also counts as loaded here, so it is not looked for again; call Load
            // to reread.
            if (s_settings == null) Load();
        }

        /// <summary>Reads the service's configuration file and applies its settings.</summary>
        public static void Load()
        {
            NCacheServiceConfig config = GetConfiguration(WindowsServiceFile, LinuxServiceFile);
            // A missing file gives an empty map, so the properties below fall back to their
            // current values, except BindToClusterIP and CertRenewalInterval, which become null.
            s_settings = config?.AppSettings ?? new Dictionary<string, string>();

            // Each property's current value is its own fallback, so a reload keeps earlier loaded
            // values for keys removed since. With Port loaded as 9900 and then deleted from the
            // file, a second Load leaves 9900, and an unparsable value such as abc does the same.
            Port = Int("Port", Port);
            ManagementPort = Int("ManagementPort", ManagementPort);
            GetLoaderServicePort = Int("LoaderServicePort", GetLoaderServicePort);
            // Unlike the others, this one is reset on every load: an absent or unparsable address
            // leaves null, not the earlier value.
            BindToClusterIP = IPAddress.TryParse(Str("BindToClusterIP"), out IPAddress ip) ? ip : null;
            MaxPendingConnections = Int("MaxPendingConnections", MaxPendingConnections);

            AdminUserName = Str("AdminUserName") ?? AdminUserName;
            AdminUserPassword = Str("AdminUserPassword") ?? AdminUserPassword;
            // bool.TryParse takes true or false in any letter case; values such as 1 or yes keep
            // the default.
            UseCredentialsCache = Bool("UseCredentialsCache", UseCredentialsCache);

            EnableRespServer = Bool("EnableRespServer", EnableRespServer);
            LogClientEvents = Bool("LogClientEvents", LogClientEvents);
            EnableSnmpMonitoring = Bool("EnableSnmpMonitoring", EnableSnmpMonitoring);
            SnmpListenersInfoPort = Int("SnmpListenersInfoPort", SnmpListenersInfoPort);
            EnablePrometheusMonitoring = Bool("EnablePrometheusMonitoring", EnablePrometheusMonitoring);
            MetricServerPort = Int("MetricServerPort", MetricServerPort);
            MetricServerPersistanceInterval = Int("MetricServerPersistanceInterval", MetricServerPersistanceInterval);
            ServiceHttpPort = Int("ServiceHttpPort", ServiceHttpPort);
            MonitorServerPort = Int("MonitorServerPort", MonitorServerPort);

            PerfmonEnable = Bool("PerfmonEnable", PerfmonEnable);
            PerfmonInterval = Int("PerfmonInterval", PerfmonInterval);
            PerfmonArchive = Bool("PerfmonArchive", PerfmonArchive);
            PublishCountersToCacheHost = Bool("PublishCountersToCacheHost", PublishCountersToCacheHost);

            EnableGCDuringStateTransfer = Bool("EnableGCDuringStateTransfer", EnableGCDuringStateTransfer);
            GCThreshold = Int("GCThreshold", GCThreshold);
            StateTransferDataSizePerSecond = Double("StateTransferDataSizePerSecond", StateTransferDataSizePerSecond);
            ModuleStateTransferBufferSize = Int("ModuleStateTransferBufferSize", ModuleStateTransferBufferSize);
            DelayInRestartCacheSplitBrain = Int("DelayInRestartCacheSplitBrain", DelayInRestartCacheSplitBrain);

            CollectionChunkSize = Int("CollectionChunkSize", CollectionChunkSize);
            NotificationEventInterval = Int("NotificationEventInterval", NotificationEventInterval);
            GeneratePeriodicSyncTokenInterval = Int("GeneratePeriodicSyncTokenInterval", GeneratePeriodicSyncTokenInterval);
            QueueSizeCheckingInterval = Int("QueueSizeCheckingInterval", QueueSizeCheckingInterval);
            BridgeOperationFailureRetries = Int("BridgeOperationFailureRetries", BridgeOperationFailureRetries);
            CacheLoaderStartupDelay = Int("CacheLoaderStartupDelay", CacheLoaderStartupDelay);

            ExtensibleDependencyMgrWorkers = Int("ExtensibleDependencyMgrWorkers", ExtensibleDependencyMgrWorkers);
            ExtensibleDependencyMgrMaxWorkerTime = Int("ExtensibleDependencyMgrMaxWorkerTime", ExtensibleDependencyMgrMaxWorkerTime);
            ExtensibleDependencyAtomicEvaluationThreshold = Int("ExtensibleDependencyAtomicEvaluationThreshold", ExtensibleDependencyAtomicEvaluationThreshold);

            IsSizeAutoExpansionEnabled = Bool("IsSizeAutoExpansionEnabled", IsSizeAutoExpansionEnabled);
            PersistenceThreadsCount = Int("PersistenceThreadsCount", PersistenceThreadsCount);
            PersistenceBatchItemCount = Int("PersistenceBatchItemCount", PersistenceBatchItemCount);
            PersistenceStoreBucketsCount = Int("PersistenceStoreBucketsCount", PersistenceStoreBucketsCount);
            PersistenceGenQueueMarkerOpsCount = Int("PersistenceGenQueueMarkerOpsCount", PersistenceGenQueueMarkerOpsCount);
            LoadingThreadsCount = Int("LoadingThreadsCount", LoadingThreadsCount);
            LoadingFailureRetryJobInterval = Int("LoadingFailureRetryJobInterval", LoadingFailureRetryJobInterval);
            LoadBucketRetries = Int("LoadBucketRetries", LoadBucketRetries);
            LoadBucketRetryInterval = Int("LoadBucketRetryInterval", LoadBucketRetryInterval);
            LiteDBCheckpointSize = Int("LiteDBCheckpointSize", LiteDBCheckpointSize);
            MSSQLStoreDataRetentionTime = Int("MSSQLStoreDataRetentionTime", MSSQLStoreDataRetentionTime);
            MSSQLStoreCleanupInterval = Int("MSSQLStoreCleanupInterval", MSSQLStoreCleanupInterval);

            // 0 stands for unset: a value that is absent, unparsable, zero or negative gives null,
            // and 15 gives a 15-minute interval. As with BindToClusterIP, a reload without the key
            // clears it.
            int renewalMinutes = Int("CertRenewalInterval", 0);
            CertRenewalInterval = renewalMinutes > 0 ? TimeSpan.FromMinutes(renewalMinutes) : null;
            AutoRenewal = Bool("AutoRenewal", AutoRenewal);
        }

        /// <summary>
        /// The address the service binds its cluster and management channels to: the configured
        /// BindToClusterIP, or else this machine's first IPv4 address that is up (loopback last).
        /// </summary>
        public static IPAddress LoadBindToClusterIp()
        {
            // This loads the settings only if no Load has run, so a later change to the file is
            // not seen here.
            EnsureLoaded();
            if (BindToClusterIP != null) return BindToClusterIP;

            // Takes interfaces in the order the OS reports them, skips loopback interfaces and any
            // that are not up, and keeps the first IPv4 unicast address; IPv6 addresses are passed
            // over.
            IPAddress found = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return found ?? IPAddress.Loopback;
        }

        /// <summary>
        /// Reads a service's configuration file from the install folder's bin/&lt;folder&gt; directory,
        /// choosing the Windows or Linux assembly's file name. Null when the file does not exist.
        /// </summary>
        public static NCacheServiceConfig GetConfiguration(string windowsFileName, string linuxFileName, string folder = "service")
        {
            string path = ConfigurationPath(windowsFileName, linuxFileName, folder);
            // This null is what makes Load fall back to an empty map.
            if (!File.Exists(path)) return null;

            NCacheServiceConfig config;
            // XmlSerializer throws InvalidOperationException on a file that is not valid XML for
            // NCacheServiceConfig; nothing here catches it, so it reaches the caller of Load.
            using (var stream = File.OpenRead(path))
                config = (NCacheServiceConfig)new XmlSerializer(typeof(NCacheServiceConfig)).Deserialize(stream);

            // AppSettings is rebuilt from the deserialized Settings items with case-insensitive
            // keys, so ncacheserver.port matches NCacheServer.Port.
            config.AppSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (AppSettingItem item in config.Settings ?? new AppSettingItem[0])
            {
                // Items with an empty or null key are skipped, and a repeated key keeps the value
                // of the last item. A null value is stored, but Str treats it as absent.
                if (!string.IsNullOrEmpty(item.Key)) config.AppSettings[item.Key] = item.Value;
            }
            return config;
        }

        /// <summary>The path of a service's configuration file under bin/&lt;folder&gt;, with this OS's assembly name.</summary>
        public static string ConfigurationPath(string windowsFileName, string linuxFileName, string folder = "service")
        {
            // Any platform other than Windows uses the Linux file name.
            string name = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? windowsFileName : linuxFileName;
            // On Linux with the default folder, this is
            // <install>/bin/service/Alachisoft.NCache.Daemon.dll.config.
            return Path.Combine(AppUtil.InstallDir, "bin", folder, name + ".config");
        }

        private static string Str(string name)
        {
            // Missing, null, empty or whitespace-only values all give null; other values are
            // trimmed, so " 9900 " becomes "9900".
            return s_settings.TryGetValue(Prefix + name, out string value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
        }

        /// <summary>
        /// Integer style allows a sign and surrounding spaces but no thousands separator, so -1 is
        /// taken as it is and 9,800 falls back. A null from Str fails the parse and also falls
        /// back.
        /// </summary>
        private static int Int(string name, int defaultValue)
            => int.TryParse(Str(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;

        /// <summary>
        /// Float style with the invariant culture accepts a decimal point and an exponent but not
        /// thousands separators.
        /// </summary>
        private static double Double(string name, double defaultValue)
            => double.TryParse(Str(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : defaultValue;

        private static bool Bool(string name, bool defaultValue)
            => bool.TryParse(Str(name), out bool v) ? v : defaultValue;
    }
}
