using System.Collections.Generic;

namespace Alachisoft.NCache.WebManager.State.Model
{
    /// <summary>
    /// Provides state information about a particular NCache clustered cache instance.
    /// </summary>
    public sealed class ClusteredCacheState : CacheState
    {
        #region Properties

        /// <summary>
        /// Configured node IPs of this NCache cluster.
        /// </summary>
        public IList<string> CacheNodes { get; }

        /// <inheritdoc />
        public sealed override CacheType CacheType
            => CacheType.Clustered;
        #endregion
        #region Constructors

        /// <summary>
        ///  Initializes a new instance of the <see cref="ClusteredCacheState"/> class.
        /// </summary>
        /// <param name="configId">The configuration ID of the corresponding cache.</param>
        /// <param name="cacheName">The name of corresponding cache.</param>
        /// <param name="cacheNodes">All configured node IPs of corresponding cache.</param>
        public ClusteredCacheState(string configId, string cacheName, IEnumerable<string> cacheNodes = null)
            : base(configId, cacheName)
        {
            // Copies the nodes into a new list; null input gives an empty list, so CacheNodes is
            // never null.
            CacheNodes = new List<string>(
                cacheNodes ?? _noNodes
            );
        }
        #endregion
    }
}
