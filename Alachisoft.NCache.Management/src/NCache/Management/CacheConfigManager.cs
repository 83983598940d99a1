using System.Collections.Generic;
using System.IO;
using System.Text;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Configuration;
using Alachisoft.NCache.Common.Util;
using Alachisoft.NCache.Config.NewDom;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// This node's cache configuration file, <c>config.ncconf</c>: where it is, the caches it
    /// defines, and the management port the tools reach the service on.
    /// </summary>
    public static class CacheConfigManager
    {
        public const string ConfigFileName = "config.ncconf";

        private static readonly object s_fileLock = new object();

        /// <summary>
        /// The configuration folder the service uses; null or empty when it has not set one, in
        /// which case readers fall back to the install folder's config folder.
        /// </summary>
        public static string DirName { get; set; }

        /// <summary>The port of the service's management calls, from the service's settings.</summary>
        public static int NCacheTcpPort { get { ServiceConfiguration.EnsureLoaded(); return ServiceConfiguration.ManagementPort; } }
        public static int HttpPort { get { ServiceConfiguration.EnsureLoaded(); return ServiceConfiguration.ServiceHttpPort; } }

        public static string ConfigDirectory => string.IsNullOrEmpty(DirName) ? Path.Combine(AppUtil.InstallDir, "config") : DirName;

        public static string ConfigFile => Path.Combine(ConfigDirectory, ConfigFileName);

        /// <summary>Every cache the file defines; none when there is no file.</summary>
        public static CacheServerConfig[] GetConfiguredCaches()
        {
            lock (s_fileLock)
            {
                if (!File.Exists(ConfigFile)) return new CacheServerConfig[0];
                ConfigurationBuilder builder = new ConfigurationBuilder(ConfigFile);
                builder.RegisterRootConfigurationObject(typeof(CacheServerConfig));
                builder.ReadConfiguration();
                List<CacheServerConfig> configs = new List<CacheServerConfig>();
                foreach (CacheServerConfig config in builder.Configuration ?? new object[0])
                {
                    // A cache written without a config-id is known by its name, which is the same on every node.
                    config.ConfigID ??= config.Name;
                    configs.Add(config);
                }
                return configs.ToArray();
            }
        }

        /// <summary>The named cache's definition (name case ignored); null when the file has none.</summary>
        public static CacheServerConfig GetConfiguredCache(string cacheName)
        {
            foreach (CacheServerConfig config in GetConfiguredCaches())
                if (string.Equals(config.Name, cacheName, System.StringComparison.OrdinalIgnoreCase)) return config;
            return null;
        }

        /// <summary>Adds the definition to the file, in place of the cache's earlier one; false when one exists and may not be replaced.</summary>
        public static bool SaveConfiguration(CacheServerConfig config, bool overwrite)
        {
            lock (s_fileLock)
            {
                List<CacheServerConfig> configs = new List<CacheServerConfig>(GetConfiguredCaches());
                int index = configs.FindIndex(c => string.Equals(c.Name, config.Name, System.StringComparison.OrdinalIgnoreCase));
                if (index >= 0 && !overwrite) return false;
                if (index >= 0) configs[index] = config;
                else configs.Add(config);
                SaveConfiguration(configs.ToArray());
                return true;
            }
        }

        /// <summary>Takes the cache's definition out of the file; false when the file has none.</summary>
        public static bool RemoveConfiguration(string cacheName)
        {
            lock (s_fileLock)
            {
                List<CacheServerConfig> configs = new List<CacheServerConfig>(GetConfiguredCaches());
                if (configs.RemoveAll(c => string.Equals(c.Name, cacheName, System.StringComparison.OrdinalIgnoreCase)) == 0) return false;
                SaveConfiguration(configs.ToArray());
                return true;
            }
        }

        /// <summary>Writes the file anew with these caches.</summary>
        public static void SaveConfiguration(CacheServerConfig[] configs)
        {
            ConfigurationBuilder builder = new ConfigurationBuilder(configs);
            builder.RegisterRootConfigurationObject(typeof(CacheServerConfig));
            StringBuilder xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            xml.AppendLine("<configuration>");
            xml.Append(builder.GetXmlString());
            xml.AppendLine("</configuration>");
            lock (s_fileLock)
            {
                Directory.CreateDirectory(ConfigDirectory);
                File.WriteAllText(ConfigFile, xml.ToString());
            }
        }
    }
}
