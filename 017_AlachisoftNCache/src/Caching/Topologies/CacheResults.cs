using Alachisoft.NCache.Common.Pooling;

namespace Alachisoft.NCache.Caching.Topologies
{
    /// <summary>
    /// The outcome of adding an item to a store.
    /// </summary>
    public enum CacheAddResult
    {
        Success,
        SuccessNearEviction,
        SuccessNotRemoved,
        KeyExists,
        NeedsEviction,
        Failure
    }

    /// <summary>
    /// The outcome of inserting (adding or overwriting) an item in a store.
    /// </summary>
    public enum CacheInsResult
    {
        Success,
        InsertSuccess,
        SuccessOverwrite,
        SuccessNearEviction,
        NeedsEviction,
        NeedsStateTransfer,
        IncompatibleGroup,
        ItemLocked,
        VersionMismatch,
        Failure
    }

    /// <summary>
    /// An insert's outcome together with the entry it replaced, if any.
    /// </summary>
    public class CacheInsResultWithEntry
    {
        public CacheInsResult Result { get; set; }

        public CacheEntry Entry { get; set; }

        public static CacheInsResultWithEntry CreateCacheInsResultWithEntry(PoolManager poolManager)
        {
            return new CacheInsResultWithEntry();
        }
    }
}
