/*
 * Keeps the bridges running in this process in one static, case-insensitive dictionary, so every
 * BridgeServer instance reads and changes the same set, and Dispose has nothing to release.
 * Starting a bridge looks up its registered configuration, refuses while LicenceRefusal is set,
 * then creates, starts and records the bridge under the dictionary lock. Stopping takes the bridge
 * out of the dictionary first and stops it outside the lock. Registration, configuration and port
 * queries go straight to BridgeConfigurationManager, while port probes, sign-in and installation
 * checks go to one shared CacheServer. The cache and metrics factories are held statically, so
 * setting them through any instance sets them for all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Alachisoft.NCache.Bridging;
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Monitoring;
using Alachisoft.NCache.Runtime.Exceptions;

namespace Alachisoft.NCache.Management
{
    /// <summary>
    /// The bridges this process runs, by name. Every instance works on the same running bridges,
    /// so the host, the management calls and the license check see one set.
    /// </summary>
    public class BridgeServer : IBridgeServer
    {
        /// <summary>
        /// Case-insensitive, so "B1" and "b1" name the same running bridge. Every read and write of
        /// this dictionary in this class happens under a lock on it.
        /// </summary>
        private static readonly Dictionary<string, Bridge> s_bridges = new Dictionary<string, Bridge>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// StartBridge copies this onto each new bridge when it starts, so a later change does not
        /// reach bridges that are already running.
        /// </summary>
        private static IMetricsTransporterFactory s_metricsTransporterFactory;

        /// <summary>The node checks the cache service makes too: port probe, sign-in, installation type.</summary>
        private static readonly CacheServer s_node = new CacheServer();

        /// <summary>Why the bridge daemon's last licence check stopped the bridges; while set, every start of a bridge is refused with it.</summary>
        internal static string LicenceRefusal { get; set; }

        /// <summary>The port the bridge's caches connect to.</summary>
        public static int BridgeServerPort { get; set; }

        /// <summary>Makes the connections to the target caches of every bridge.</summary>
        public IBridgeCacheFactory BridgeCacheFactory
        {
            // Forwards to Bridge's static factory, so the value is shared by every BridgeServer
            // instance and every bridge.
            get { return Bridge.BridgeCacheFactory; }
            set { Bridge.BridgeCacheFactory = value; }
        }

        public IMetricsTransporterFactory MetricsTransporterFactory
        {
            get { return s_metricsTransporterFactory; }
            set { s_metricsTransporterFactory = value; }
        }

        /// <summary>The running bridge of that name; null when it does not run here.</summary>
        public Bridge GetBridgeInstance(string bridgeId)
        {
            // The lock keeps a lookup from seeing the dictionary half-changed by a start, stop or
            // stop-all on another thread.
            lock (s_bridges)
            {
                Bridge bridge;
                return s_bridges.TryGetValue(bridgeId, out bridge) ? bridge : null;
            }
        }

        /// <summary>Starts the bridge bridge.ncconf defines under that name; the credentials are encrypted.</summary>
        public void StartBridge(string bridgeName, byte[] userId, byte[] password)
        {
            // The configuration is checked before the licence refusal, so an unregistered name is
            // reported as unregistered even while starts are being refused.
            BridgeConfiguration config = BridgeConfigurationManager.GetBridgeConfiguration(bridgeName);
            if (config == null)
                throw new ManagementException("Bridge '" + bridgeName + "' is not registered on this node.");
            if (LicenceRefusal != null)
                throw new ManagementException("Bridge '" + bridgeName + "' is not started: " + LicenceRefusal);
            // The running check, the start and the Add happen under one lock, so two concurrent
            // starts of one name cannot both pass the check. Because Add comes after Start, a
            // Start that throws leaves nothing recorded.
            lock (s_bridges)
            {
                if (s_bridges.ContainsKey(bridgeName))
                    throw new ManagementException("Bridge '" + bridgeName + "' is already running.");
                Bridge bridge = new Bridge();
                bridge.MetricsTransporterFactory = s_metricsTransporterFactory;
                // The credentials arrive encrypted and are decrypted here, just before they are
                // handed to the bridge.
                bridge.Start(config, EncryptionUtil.Decrypt(userId), EncryptionUtil.Decrypt(password));
                s_bridges.Add(bridgeName, bridge);
            }
        }

        public void StopBridge(string bridgeName, bool isGracefulShutdown)
        {
            Bridge bridge;
            lock (s_bridges)
            {
                // The bridge is removed under the lock but stopped after the lock is released, so
                // a slow graceful stop does not hold up lookups or starts of other bridges. Once
                // it is removed, the same name can be started again.
                if (!s_bridges.TryGetValue(bridgeName, out bridge))
                    throw new ManagementException("Bridge '" + bridgeName + "' is not running.");
                s_bridges.Remove(bridgeName);
            }
            bridge.Stop(isGracefulShutdown);
        }

        public BridgeConfiguration GetBridgeConfiguration(string bridgeName)
        {
            return BridgeConfigurationManager.GetBridgeConfiguration(bridgeName);
        }

        public BridgeConfiguration[] GetAllBridgesConfiguration()
        {
            return BridgeConfigurationManager.GetConfiguredBridges();
        }

        /// <summary>
        /// Returns false both when the bridge does not run here and when it runs but this node is
        /// not its active one.
        /// </summary>
        public bool IsActiveNode(string bridgeName)
        {
            Bridge bridge = GetBridgeInstance(bridgeName);
            return bridge != null && bridge.IsActiveNode;
        }

        public void StartStateTransfer(string bridgeName, string sourceCache, string targetCache)
        {
            Bridge bridge = GetBridgeInstance(bridgeName);
            if (bridge == null)
                throw new ManagementException("Bridge '" + bridgeName + "' is not running.");
            bridge.StartStateTransfer(sourceCache, targetCache);
        }

        public int GetBridgeServerPort()
        {
            return BridgeServerPort;
        }

        public void RegisterBridge(BridgeConfiguration bridgeConfig, bool hotApply)
        {
            // A false result from SaveConfiguration is reported as the bridge already being
            // registered. hotApply is passed through unchanged.
            if (!BridgeConfigurationManager.SaveConfiguration(bridgeConfig, hotApply))
                throw new ManagementException("Bridge '" + bridgeConfig.ID + "' is already registered on this node.");
        }

        public void UnRegisterBridge(string bridgeName)
        {
            if (!BridgeConfigurationManager.RemoveConfiguration(bridgeName))
                throw new ManagementException("Bridge '" + bridgeName + "' is not registered on this node.");
        }

        public bool IsBridgeRegistered(string bridgeName)
        {
            return BridgeConfigurationManager.GetBridgeConfiguration(bridgeName) != null;
        }

        /// <summary>
        /// Returns null rather than throwing for an unregistered bridge; otherwise the three
        /// version fields are copied from its configuration.
        /// </summary>
        public ConfigurationVersion GetBridgeConfigurationVersion(string bridgeName)
        {
            BridgeConfiguration config = BridgeConfigurationManager.GetBridgeConfiguration(bridgeName);
            if (config == null) return null;
            return new ConfigurationVersion { ConfigID = config.ConfigID, ConfigVersion = config.ConfigVersion, DeploymentVersion = config.DeploymentVersion };
        }

        /// <summary>Unregistered (0), registered but stopped (3) or running (5).</summary>
        public BridgeStatus GetBridgeStatus(string bridgeName)
        {
            // Example: a registered bridge with no running instance gives 3. The licence info is
            // built without throwing, so a licence problem shows up in the result instead of
            // failing the call.
            int status = !IsBridgeRegistered(bridgeName) ? 0 : GetBridgeInstance(bridgeName) == null ? 3 : 5;
            return new BridgeStatus { Status = status, LicenseInfo = new Management.ServerLicenseInfo(throwException: false) };
        }

        public void RemoveCacheFromBridge(string bridgeName, string cacheName)
        {
            RunningBridge(bridgeName).RemoveCacheFromBridge(cacheName);
        }

        public void ReplicatorRoleChange(string bridgeName, string cacheName, int role)
        {
            RunningBridge(bridgeName).ReplicatorRoleChange(cacheName, role);
        }

        /// <summary>
        /// Starts from the server's own port and raises it to the highest configured BridgePort.
        /// For example, a server port of 8260 with bridges on 8261 and 8270 gives 8270.
        /// </summary>
        public int GetMaxBridgePort()
        {
            int max = BridgeServerPort;
            foreach (BridgeConfiguration config in BridgeConfigurationManager.GetConfiguredBridges())
                max = Math.Max(max, config.BridgePort);
            return max;
        }

        /// <summary>
        /// The port is refused when any configured bridge uses it or when it is the server port.
        /// Only otherwise is it probed by binding; the probe ignores the cache name, so null is
        /// passed.
        /// </summary>
        public bool IsBridgePortAvailable(int port)
        {
            foreach (BridgeConfiguration config in BridgeConfigurationManager.GetConfiguredBridges())
                if (config.BridgePort == port) return false;
            return port != BridgeServerPort && s_node.IsPortAvailable(port, null);
        }

        public bool Authorize(byte[] userId, byte[] password)
        {
            return s_node.Authorize(userId, password);
        }

        public bool IsDevOrClientInstallation()
        {
            return s_node.IsDevOrClientInstallation();
        }

        /// <summary>
        /// Shared guard for calls that need a live bridge: a missing bridge becomes a
        /// ManagementException that names it, instead of a null dereference.
        /// </summary>
        private Bridge RunningBridge(string bridgeName)
        {
            Bridge bridge = GetBridgeInstance(bridgeName);
            if (bridge == null)
                throw new ManagementException("Bridge '" + bridgeName + "' is not running.");
            return bridge;
        }

        /// <summary>
        /// The bridges are copied and the dictionary cleared under the lock, and the bridges are
        /// then stopped non-gracefully outside it. A bridge started while those stops run is not
        /// among the bridges stopped.
        /// </summary>
        public void StopAllBridges()
        {
            List<Bridge> bridges;
            lock (s_bridges)
            {
                bridges = new List<Bridge>(s_bridges.Values);
                s_bridges.Clear();
            }
            foreach (Bridge bridge in bridges)
                bridge.Stop(false);
        }

        /// <summary>The running bridges: name to whether this node is the bridge's active one.</summary>
        public Hashtable GetRunningBridges()
        {
            // The snapshot uses the same case-insensitive comparer, so callers can look names up
            // with any casing. It is taken under the lock, but it does not change later.
            Hashtable running = new Hashtable(StringComparer.OrdinalIgnoreCase);
            lock (s_bridges)
                foreach (KeyValuePair<string, Bridge> bridge in s_bridges)
                    running[bridge.Key] = bridge.Value.IsActiveNode;
            return running;
        }

        /// <summary>Nothing is held per instance; the bridges run until stopped.</summary>
        public void Dispose()
        {
        }
    }
}
