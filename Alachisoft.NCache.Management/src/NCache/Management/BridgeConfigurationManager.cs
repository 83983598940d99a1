using System;
using System.Collections.Generic;
using System.IO;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// This node's bridge configuration file, <c>bridge.ncconf</c> beside <c>config.ncconf</c>: the
    /// bridges it defines, read by <see cref="ScanConfiguration"/>.
    /// </summary>
    public static class BridgeConfigurationManager
    {
        public const string ConfigFileName = "bridge.ncconf";

        private static readonly object s_lock = new object();
        private static BridgeConfiguration[] s_bridges = new BridgeConfiguration[0];

        public static string ConfigFile => Path.Combine(CacheConfigManager.ConfigDirectory, ConfigFileName);

        private static int? s_tcpPort;

        /// <summary>
        /// The bridge service's management port the tools call unless set: the install's
        /// <c>NBridgeServer.ManagementPort</c> (the bridge daemon's settings in bin/bridge), else its default.
        /// </summary>
        public static int NCacheTcpPort
        {
            get
            {
                if (s_tcpPort == null)
                {
                    var settings = Common.Util.ServiceConfiguration.GetConfiguration("Alachisoft.NCache.BridgeService.dll", "Alachisoft.NCache.BridgeDaemon.dll", "bridge")?.AppSettings;
                    s_tcpPort = settings != null && settings.TryGetValue("NBridgeServer.ManagementPort", out string value) && int.TryParse(value, out int port) && port > 0
                        ? port : ServiceControl.NCBridgeRPCService.DefaultPort;
                }
                return s_tcpPort.Value;
            }
            set { s_tcpPort = value; }
        }
        public static int NCacheHttpPort => CacheConfigManager.HttpPort;

        /// <summary>Reads the file again; no file means no bridges.</summary>
        public static void ScanConfiguration()
        {
            List<BridgeConfiguration> bridges = new List<BridgeConfiguration>();
            if (File.Exists(ConfigFile))
            {
                ConfigurationBuilder builder = new ConfigurationBuilder(ConfigFile);
                builder.RegisterRootConfigurationObject(typeof(BridgeConfiguration));
                builder.ReadConfiguration();
                foreach (BridgeConfiguration config in builder.Configuration ?? new object[0])
                {
                    // A bridge written without a config-id is known by its name, as a cache is.
                    config.ConfigID ??= config.ID;
                    bridges.Add(config);
                }
            }
            lock (s_lock) s_bridges = bridges.ToArray();
        }

        public static BridgeConfiguration[] GetConfiguredBridges()
        {
            lock (s_lock) return (BridgeConfiguration[])s_bridges.Clone();
        }

        /// <summary>Writes the bridge into the file, in place of its earlier definition; false when one exists and may not be replaced.</summary>
        public static bool SaveConfiguration(BridgeConfiguration config, bool overwrite)
        {
            lock (s_lock)
            {
                ScanConfiguration();
                List<BridgeConfiguration> bridges = new List<BridgeConfiguration>(s_bridges);
                int index = bridges.FindIndex(b => string.Equals(b.ID, config.ID, StringComparison.OrdinalIgnoreCase));
                if (index >= 0 && !overwrite) return false;
                if (index >= 0) bridges[index] = config;
                else bridges.Add(config);
                SaveConfiguration(bridges.ToArray());
                return true;
            }
        }

        /// <summary>Takes the bridge out of the file; false when the file has none.</summary>
        public static bool RemoveConfiguration(string bridgeId)
        {
            lock (s_lock)
            {
                ScanConfiguration();
                List<BridgeConfiguration> bridges = new List<BridgeConfiguration>(s_bridges);
                if (bridges.RemoveAll(b => string.Equals(b.ID, bridgeId, StringComparison.OrdinalIgnoreCase)) == 0) return false;
                SaveConfiguration(bridges.ToArray());
                return true;
            }
        }

        /// <summary>Writes the file anew with these bridges.</summary>
        private static void SaveConfiguration(BridgeConfiguration[] bridges)
        {
            ConfigurationBuilder builder = new ConfigurationBuilder(bridges);
            builder.RegisterRootConfigurationObject(typeof(BridgeConfiguration));
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n" + builder.GetXmlString() + "</configuration>\n");
            s_bridges = bridges;
        }

        /// <summary>The named bridge's configuration (name case ignored); null when the file has none.</summary>
        public static BridgeConfiguration GetBridgeConfiguration(string bridgeId)
        {
            foreach (BridgeConfiguration config in GetConfiguredBridges())
                if (string.Equals(config.ID, bridgeId, StringComparison.OrdinalIgnoreCase)) return config;
            return null;
        }
    }
}
