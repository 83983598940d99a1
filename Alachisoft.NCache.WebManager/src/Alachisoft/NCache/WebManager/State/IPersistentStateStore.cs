/*
 * Declares state storage keyed by a state ID for four kinds of state: bridges, local caches,
 * client caches and clustered caches. Each kind has a remove overload and an add-or-update
 * overload that return bool and are picked by argument type. Lists can be read back only for local
 * caches, bridges and clustered caches.
 */
using System.Collections.Generic;
using Alachisoft.NCache.WebManager.State.Model;

namespace Alachisoft.NCache.WebManager.State
{
    /// <summary>
    /// Remembers, per state ID, the caches and bridges a user works with, across restarts.
    /// </summary>
    public interface IPersistentStateStore
    {
        bool IsFirstSession(string stateId, CacheType cacheType);

        bool RemoveState(string stateId, BridgeState bridgeState);
        bool RemoveState(string stateId, LocalCacheState localCacheState);
        bool RemoveState(string stateId, ClientCacheState clientCacheState);
        bool RemoveState(string stateId, ClusteredCacheState clusteredCacheState);

        bool AddOrUpdateState(string stateId, BridgeState bridgeState);
        bool AddOrUpdateState(string stateId, LocalCacheState localCacheState);
        bool AddOrUpdateState(string stateId, ClientCacheState clientCacheState);
        bool AddOrUpdateState(string stateId, ClusteredCacheState clusteredCacheState);

        IList<LocalCacheState> GetLocalCaches(string stateId);
        IList<BridgeState> GetBridges(string stateId);
        IList<ClusteredCacheState> GetClusteredCaches(string stateId);
    }
}
