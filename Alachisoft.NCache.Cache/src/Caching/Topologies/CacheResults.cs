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
    public class CacheInsResultWithEntry : Alachisoft.NCache.Runtime.Serialization.ICompactSerializable
    {
        public CacheInsResult Result { get; set; }

        public CacheEntry Entry { get; set; }

        /// <summary>Crosses to the member that made the insert on another.</summary>
        public void Serialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactWriter writer)
        {
            writer.WriteObject(Result);
            writer.WriteObject(Entry);
        }

        public void Deserialize(Alachisoft.NCache.Runtime.Serialization.IO.CompactReader reader)
        {
            Result = (CacheInsResult)reader.ReadObject();
            Entry = reader.ReadObject() as CacheEntry;
        }

        public static CacheInsResultWithEntry CreateCacheInsResultWithEntry(PoolManager poolManager)
        {
            return new CacheInsResultWithEntry();
        }
    }
}
