using Alachisoft.NCache.Common.Enum;

namespace Alachisoft.NCache.BridgeClient.Communication
{
    /// <summary>Called after the replicator has been initialized on the bridge.</summary>
    public delegate void BridgeReplicatorInitializedCallback(bool startReplicationToBridge);
    /// <summary>Called after the broker has reconnected with the bridge.</summary>
    public delegate void OnReconnectedWithBridge();
    /// <summary>Called when the connection with the bridge is lost.</summary>
    public delegate void OnServerLost(bool forcedDisconnected);

    /// <summary>Receives the state-change messages the bridge sends to the broker.</summary>
    public interface IBridgeEventListener
    {
        void OnHeartBeatReceived();
        void OnQueueFull();
        void OnStartStateTransfer();
        void OnBridgeFunctional();
        void OnBridgeStopped();
        void OnGetReplicatorStatus(BridgeReplicatorRole replicatorEventType);
        void OnBridgeToCacheEvent(BridgeToCacheEventType bridgeToCacheEventType);
    }
}
