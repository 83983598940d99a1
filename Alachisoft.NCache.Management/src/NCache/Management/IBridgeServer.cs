using System;
using System.Collections;

namespace Alachisoft.NCache.Management
{
    /// <summary>What the tools ask of a node's bridge service over its management port.</summary>
    public interface IBridgeServer : IDisposable
    {
        /// <summary>The bridges running on the node, by name.</summary>
        Hashtable GetRunningBridges();

        void StartBridge(string bridgeName, byte[] userId, byte[] password);

        void StopBridge(string bridgeName, bool isGracefulShutdown);

        /// <summary>The bridge the node's bridge.ncconf defines under that name; null when it defines none.</summary>
        Bridging.Configuration.BridgeConfiguration GetBridgeConfiguration(string bridgeName);

        /// <summary>Every bridge the node's bridge.ncconf defines.</summary>
        Bridging.Configuration.BridgeConfiguration[] GetAllBridgesConfiguration();

        /// <summary>Whether the bridge runs here as its active node.</summary>
        bool IsActiveNode(string bridgeName);

        /// <summary>Brings the target cache up to date with the source cache, both as the bridge knows them.</summary>
        void StartStateTransfer(string bridgeName, string sourceCache, string targetCache);

        /// <summary>The port the caches of this node's bridges connect to.</summary>
        int GetBridgeServerPort();

        /// <summary>Writes the bridge into the node's bridge.ncconf: with hotApply in place of its earlier definition; otherwise a bridge already registered is refused.</summary>
        void RegisterBridge(Bridging.Configuration.BridgeConfiguration bridgeConfig, bool hotApply);

        /// <summary>Takes the bridge out of the node's bridge.ncconf.</summary>
        void UnRegisterBridge(string bridgeName);

        bool IsBridgeRegistered(string bridgeName);

        /// <summary>The id and versions of the bridge's configuration here; null when the node defines none.</summary>
        ConfigurationVersion GetBridgeConfigurationVersion(string bridgeName);

        /// <summary>The bridge's state here, with the node's licence registration.</summary>
        BridgeStatus GetBridgeStatus(string bridgeName);

        /// <summary>The running bridge stops replicating to and from the cache.</summary>
        void RemoveCacheFromBridge(string bridgeName, string cacheName);

        /// <summary>The running bridge gives the cache the role (Common.Enum.BridgeReplicatorRole as int).</summary>
        void ReplicatorRoleChange(string bridgeName, string cacheName, int role);

        /// <summary>The highest port this node's bridges (and its bridge server) use.</summary>
        int GetMaxBridgePort();

        /// <summary>Whether no bridge of this node uses the port and it is free here.</summary>
        bool IsBridgePortAvailable(int port);

        bool Authorize(byte[] userId, byte[] password);

        bool IsDevOrClientInstallation();
    }
}
