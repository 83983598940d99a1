/*
 * Declares the operations a bridge manager offers, most of them asynchronous and cancellable,
 * covering its configuration, lifecycle, nodes and the caches attached to it.
 */
using Alachisoft.NCache.Bridging.Configuration;
using Alachisoft.NCache.Common.Enum;
using Alachisoft.NCache.Config.NewDom;
using Alachisoft.NCache.PremiseProvider.Interfaces;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Alachisoft.NCache.PremiseProvider.Interfaces
{
    public interface IBridgeManager
    {
        Task ApplyConfigurationAsync(CancellationToken cancellationToken);
        void Initialize();
        Task CreateBridgeAsync(CancellationToken cancellationToken);
        Task RemoveBridgeAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the other operations, this returns void, so callers cannot await it or see its
        /// exceptions through this interface.
        /// </summary>
        void AddBridgeAsync();
        Task StartBridgeAsync(CancellationToken cancellationToken);
        Task StopBridgeAsync(CancellationToken cancellationToken);
        Task AddBridgeNodeAsync(string bridgeNode, CancellationToken cancellationToken);
        Task RemoveBridgeNodeAsync(string bridgeNode, CancellationToken cancellationToken);
        /// <summary>
        /// Here the token comes first and the node second, which is the reverse of
        /// AddBridgeNodeAsync and RemoveBridgeNodeAsync.
        /// </summary>
        Task StartBridgeNodeAsync(CancellationToken cancellationToken, string bridgeNode);
        /// <summary>
        /// Callers that omit isGracefulDown get false.
        /// </summary>
        Task StopBridgeNodeAsync(CancellationToken cancellationToken, string bridgeNode, bool isGracefulDown = false);
        Task SetBridgeNodeActive(CancellationToken cancellationToken);
        Task AddBridgeCacheAsync(TargetCacheCofiguration bridgeCacheConfig, CacheServerConfig cacheServerConfig, CancellationToken cancellationToken);
        Task RemoveBridgeCacheAsync(string CacheName, bool isRunning, CancellationToken cancellationToken);
        /// <summary>
        /// The outer task completes with an inner task, and a caller must await both to observe the
        /// end of the role change.
        /// </summary>
        Task<Task> ChangeBridgeCacheStatusAsync(string cacheName, BridgeReplicatorRole bridgeCacheRole,CancellationToken cancellationToken);
        Task StartBridgeCacheStateTrasnferAsync(string sourceCache, string targetCache,
            CancellationToken cancellationToken);
        /// <summary>
        /// Synchronous, so it answers from state the manager already holds and takes no token.
        /// </summary>
        bool IsCacheAlreadyAdded(CacheServerConfig cacheServerConfig);
        List<string> GetBridgeRunningCaches(CancellationToken cancellationToken);
    }
}
