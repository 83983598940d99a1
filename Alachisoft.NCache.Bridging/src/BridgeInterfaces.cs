using System.Collections;
using Alachisoft.NCache.Cache.Config.Dom;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.Net;
using Alachisoft.NCache.Common.Enum;


namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// Set if a new member of the bridge nodes joins. This event happens when an external 
    /// process adds a new member in this comma separated string.
    /// </summary>
    public delegate void MemberJoinedCallback(Address joiningMember);

    internal delegate void CoordinatorChanged(string newCoordinatorCacheID, ArrayList bridgeCoordinatorList, Hashtable bridgeSrcCacheInfo);

    internal delegate void NewSrcCacheConnected(ArrayList bridgeCoordinatorList, Hashtable bridgeSrcCacheInfo);

    internal delegate string GetBridgeCoordinatorCache();

    /// <summary>
    /// Set if bridge sender side queue is full.
    /// </summary>
    public delegate void QueueFullCallback();

    /// <summary>
    /// Set if bridge is started in functional mode. This event happens when the bridge 
    /// establishes the connection with the target cache.
    /// </summary>
    public delegate void BridgeIsFunctionalCallback();

    /// <summary>
    /// Set if the bridge is stopped. This event happens when the bridge breaks the 
    /// connection to the target cache.
    /// </summary>
    public delegate void BridgeStopped();

    /// <summary>
    /// Set if the clear operation is received by the bridge replicator
    /// </summary>
    public delegate void ClearOperationEnqueued();

    internal delegate bool GetIsMakeTargetActivePassive();


    /// <summary>
    /// An operation is identified by cache key plus item version, the same pair SimpleQueue stores
    /// per entry. The replicator id says which replicator the removal concerns.
    /// </summary>
    internal delegate void RemoveOperations(
        object cacheKey, 
        int replicatorId,
        ulong itemVersion);

    internal delegate void RemoveReplicatorFromStateTransfer(int replicatorId);

    internal delegate void ConnectedToRemoteCache(int repicatorId);

    /// <summary>
    /// Looks up an operation by the key and item version returned from SimpleQueue.Dequeue.
    /// </summary>
    internal delegate BridgeOperation GetBridgeOperation(object key, ulong itemVersion);

    /// <summary>
    /// Represents a collective statement of what a cache needs to offer a bridge.
    /// </summary>
    public interface IBridgeCache: System.IDisposable
    {
        /// <summary>
        /// Receives a batch of operations at once; compress mirrors the target's EnableCompression
        /// setting.
        /// </summary>
        Hashtable Replicate(BridgeOperation[] operations, bool compress);

        void Clear();

        object HeartBeat();

        void initialize();

        string UniqueID
        {
            get;
        }
        bool IsInitialized { get; }
        void MakeTargetCacheActivePassive(bool makeActive);

        bool IsRunning();


        event TargetCacheStopped TargetCacheStoppedEvent;
    }
    
     
      
    /// <summary> 
    /// Represents a collective statement so that a custom target bridge cache can be 
    /// created and plugged in. 
    /// 
    /// Note: 
    /// Use this interface only if you have a custom target cache and you have extended 
    /// the Bridge service within Alachisoft.NCache.Bridge.Service.exe. Normally, you should pass 
    /// in server = "" and port = 0. However, if you have extended the Bridge service, then 
    /// you need to use these parameters to provide the corresponding information about your target 
    /// bridge cache. 
    /// 
    /// Refer to the Bridge documentation that came with NCache to see how to write and 
    /// plug in your own target bridge cache in NCache. 
    /// Alachisoft.NCache.Bridging.Service.exe. 
    /// </summary> 
     
      
    public interface IBridgeCacheFactory
    {
        /// <summary>
        /// Factory method to creat an instance of IBridgeCache for the target cache.
        /// </summary>
        /// <param name="cacheId">Name of the target cache</param>
        /// <param name="environment">Environment where the target cache resides.</param>
        /// <param name="server">Server where the target cache resides.</param>
        /// <param name="port">Port number for the target cache.</param>
        /// <returns>implmentation of IBridgeCache</returns>
        IBridgeCache Create(string cacheId, string environment, BridgeServerInfo[] server, int port);
    }
}
