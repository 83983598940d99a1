namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// Provides state information about a particular NCache local cache instance.
    /// </summary>
    public class LocalCacheState : CacheState
    {
        #region Properties

        /// <summary>
        /// The IP address of corresponding cache's node which is prioritized over all others.
        /// </summary>
        public string CacheNode { get; }

        /// <inheritdoc />
        public override CacheType CacheType
            => CacheType.Local;
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LocalCacheState"/> class.
        /// </summary>
        /// <param name="configId">The configuration ID of the corresponding cache.</param>
        /// <param name="cacheName">The name of corresponding cache.</param>
        /// <param name="cacheNode">The IP address of the corresponding cache's node which prioritized over all others.</param>
        public LocalCacheState(string configId, string cacheName, string cacheNode = null)
            : base(configId, cacheName)
        {
            // Null when the state is built for a removal, since no node is given then.
            CacheNode = cacheNode;
        }
        #endregion
    }
}
