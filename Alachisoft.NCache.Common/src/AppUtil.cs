using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Alachisoft.NCache.Common
{
    /// <summary>
    /// Install layout, event logging and service host settings shared by every part.
    /// The install folder comes from the NCACHE_INSTALL_DIR environment variable, or else from the
    /// executable's location (the parent of its "bin" folder when it runs from one).
    /// </summary>
    public static class AppUtil
    {
        public const string LEAF_PEM = "leaf.pem";
        public const string ROOT_CRT = "root.crt";
        public const string CLIENT_PEM = "client.pem";

        /// <summary>Reserved named-tag key that carries the client cache's update count.</summary>
        public const string ClientCacheNameTag = "$ClientCacheName$";

        private static readonly object s_eventLock = new object();

        public static string InstallDir
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("NCACHE_INSTALL_DIR");
                if (!string.IsNullOrWhiteSpace(configured))
                    return Path.GetFullPath(configured.Trim());

                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                for (var d = dir; d != null; d = d.Parent)
                {
                    if (string.Equals(d.Name, "bin", StringComparison.OrdinalIgnoreCase) && d.Parent != null)
                        return d.Parent.FullName;
                }
                return dir.FullName.TrimEnd(Path.DirectorySeparatorChar);
            }
        }

        /// <summary>A client running from NuGet packages alone; no layout or setting marks one, so the licence version check always applies.</summary>
        public static bool IsNuGetOnlyInstallation => false;

        public static string CertsDir => Path.Combine(InstallDir, "cert");
        public static string RootsDir => Path.Combine(CertsDir, "root");

        /// <summary>Default folder for client certificates: beside the trusted roots they chain to.</summary>
        public static string ClientCertsDir => RootsDir;

        public static string ModulesDir => Path.Combine(InstallDir, "modules");
        public static string DeployedCachingModuleAssemblyDir => ModulesDir;

        /// <summary>Folder of deployed provider assemblies, with a trailing separator.</summary>
        public static string DeployedAssemblyDir => Path.Combine(InstallDir, "deploy") + Path.DirectorySeparatorChar;

        public static string MapDistributionDir => Path.Combine(InstallDir, "map-distribution");
        public static string UsageReportDirectory => Path.Combine(InstallDir, "config");

        /// <summary>
        /// Base URL of the licensing and certificate-signing services, from NCACHE_SERVICES_HOST
        /// (for example http://127.0.0.1:8250). Empty when not set.
        /// </summary>
        public static string GetHost() => HostSetting("NCACHE_SERVICES_HOST");

        /// <summary>Base URL of the cloud activation service, from NCACHE_CLOUD_HOST. Empty when not set.</summary>
        public static string GetCloudHost() => HostSetting("NCACHE_CLOUD_HOST");

        /// <summary>
        /// Base URL that cloud instance metadata requests go to, from NCACHE_CLOUD_METADATA_HOST. Empty
        /// when not set: then no metadata is asked for and the machine counts as no cloud VM.
        /// </summary>
        public static string GetCloudMetadataHost() => HostSetting("NCACHE_CLOUD_METADATA_HOST");

        private static string HostSetting(string name)
        {
            return (Environment.GetEnvironmentVariable(name) ?? string.Empty).Trim().TrimEnd('/');
        }

        public static bool IsFullPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path);
        }

        /// <summary>
        /// Validates a pair of internal/external port values; both must be whole numbers from 1 to 65535.
        /// </summary>
        public static bool ValidatePorts(string internalPort, string externalPort, out string errorMessage)
        {
            errorMessage = null;
            if (!IsPort(internalPort))
                errorMessage = "Invalid internal port '" + internalPort + "'. A port must be a number from 1 to 65535.";
            else if (!IsPort(externalPort))
                errorMessage = "Invalid external port '" + externalPort + "'. A port must be a number from 1 to 65535.";
            return errorMessage == null;
        }

        private static bool IsPort(string value)
        {
            return int.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port >= 1 && port <= 65535;
        }

        public static void LogEvent(string msg, EventLogEntryType type)
            => WriteEvent(null, msg, type, 0, 0, false);

        public static void LogEvent(string msg, EventLogEntryType type, int eventId)
            => WriteEvent(null, msg, type, 0, eventId, false);

        public static void LogEvent(string msg, EventLogEntryType type, short category, int eventId)
            => WriteEvent(null, msg, type, category, eventId, false);

        public static void LogEvent(string source, string msg, EventLogEntryType type, short category, int eventId)
            => WriteEvent(source, msg, type, category, eventId, false);

        /// <summary>As the other overloads; <paramref name="toConsole"/> also echoes the entry to standard error.</summary>
        public static void LogEvent(string source, string msg, EventLogEntryType type, short category, int eventId, bool toConsole)
            => WriteEvent(source, msg, type, category, eventId, toConsole);

        public static void LogEvent(string source, string msg, EventLogEntryType type, EventCategories category, EventID eventId)
            => WriteEvent(source, msg, type, (short)category, (int)eventId, false);

        /// <summary>
        /// Appends the entry to log-files/events.log under the install folder. Never throws: an event
        /// that cannot be written is dropped.
        /// </summary>
        private static void WriteEvent(string source, string msg, EventLogEntryType type, short category, int eventId, bool toConsole)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\tcategory={3}\tid={4}\t{5}",
                DateTime.Now, type, string.IsNullOrEmpty(source) ? "NCache" : source, category, eventId, msg);
            try
            {
                string dir = Path.Combine(InstallDir, "log-files");
                lock (s_eventLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "events.log"), line + Environment.NewLine);
                }
                if (toConsole)
                    Console.Error.WriteLine(line);
            }
            catch (Exception)
            {
            }
        }
    }
}
