namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// Provides state information about a particular NCache caches.
    /// </summary>
    public abstract class CacheState : CacheStateBase
    {
        #region Properties

        /// <summary>
        /// The type of referenced cache.
        /// </summary>
        public abstract CacheType CacheType { get; }
       
        /// <summary>
        /// The name of corresponding cache.
        /// </summary>
        public string CacheName { get; }
        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheState"/> class.
        /// </summary>
        /// <param name="configId">The configuration ID of the corresponding cache.</param>
        /// <param name="cacheName">The name of corresponding cache.</param>
        public CacheState(string configId, string cacheName)
            : base(configId)
        {
            // Name and configuration ID together identify the cache in the persistent store.
            CacheName = cacheName;
        }
        #endregion
    }
}
