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
    }
}
