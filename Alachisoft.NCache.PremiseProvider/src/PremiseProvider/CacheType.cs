using System;

namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// Type of the cache that can be populated.
    /// </summary>
    public enum CacheType
    {
        /// <summary>
        /// Cluster is the default value, being first.
        /// </summary>
        Cluster,
        Local
    }
}
