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

        /// <summary>Whether the bridge runs here as its active node.</summary>
        bool IsActiveNode(string bridgeName);

        /// <summary>Brings the target cache up to date with the source cache, both as the bridge knows them.</summary>
        void StartStateTransfer(string bridgeName, string sourceCache, string targetCache);

        /// <summary>The port the caches of this node's bridges connect to.</summary>
        int GetBridgeServerPort();
    }
}
