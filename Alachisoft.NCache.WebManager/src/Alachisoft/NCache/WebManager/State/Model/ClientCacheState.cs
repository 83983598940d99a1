namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// Provides state information about a particular NCache client cache instance.
    /// </summary>
    public sealed class ClientCacheState : LocalCacheState
    {
        #region Properties

        /// <inheritdoc />
        public sealed override CacheType CacheType
            => CacheType.Client;
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientCacheState"/> class.
        /// </summary>
        /// <param name="configId">The configuration ID of the corresponding cache.</param>
        /// <param name="cacheName">The name of corresponding cache.</param>
        /// <param name="cacheNode">The IP address of the corresponding cache's node which prioritized over all others.</param>
        public ClientCacheState(string configId, string cacheName, string cacheNode = null)
            : base (configId, cacheName, cacheNode)
        {
        }
        #endregion
    }
}
