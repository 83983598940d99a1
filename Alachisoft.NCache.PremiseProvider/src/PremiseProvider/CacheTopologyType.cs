namespace Alachisoft.NCache.PremiseProvider
{
    /// <summary>
    /// The topology names a cache manager reports as its cache type.
    /// </summary>
    public class CacheTopologyType
    {
        public const string LocalCache = "local-cache";
        public const string ClusteredCache = "clustered-cache";
        public const string ClientCache = "client-cache";
    }
}
