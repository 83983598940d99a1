using System;


namespace Alachisoft.NCache.Bridging
{
    /// <summary>
    /// This event is called when the bridge role of a cache is changed (e.g., from replicator to target-bridge or vice versa).
    /// </summary>
    /// <param name="cacheId"> id of the Cache whose role has updated </param>
    /// <param name="replicatorEventType"> role of the cache </param>
    public delegate void ReplicatorStatusCallBack(string cacheId, Common.Enum.BridgeReplicatorRole replicatorEventType);

    /// <summary>
    /// This event is called when the bridge notifies a cache of an event.
    /// </summary>
    /// <param name="completeCacheName"> complete name of the Cache </param>
    /// <param name="bridgeToCacheEventType"> type of event </param>
    public delegate void BridgeToCacheEventCallBack(string completeCacheName, Common.Enum.BridgeToCacheEventType bridgeToCacheEventType);

}
