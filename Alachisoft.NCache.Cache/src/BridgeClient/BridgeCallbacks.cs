using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.BridgeClient
{
    /// <summary>Raised when the bridge reports its queue for this cache full.</summary>
    public delegate void QueueFullCallback();
    /// <summary>Raised when the bridge becomes functional.</summary>
    public delegate void BridgeFunctionalCallback();
    /// <summary>Raised when the bridge asks the source cache to start state transfer.</summary>
    public delegate void StartStateTransferCallBack();
    /// <summary>Raised when the bridge stops.</summary>
    public delegate void BridgeStoppedCallBack();
    /// <summary>Raised when the bridge gives the replicator its role.</summary>
    public delegate void ReplicatorStatusCallback(BridgeReplicatorRole replicatorEventType);
    /// <summary>Raised when the bridge sends an event for the cache.</summary>
    public delegate void BridgeToCacheEventCallBack(BridgeToCacheEventType bridgeToCacheEventType);
    /// <summary>Raised once a connection with the bridge is established.</summary>
    public delegate void ConnectionEstablishedCallback();
}
