using Alachisoft.NCache.Common.Caching;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// The kinds of stored entries the bucket persister tells apart: a plain item, which is put in
    /// the cache as it is, and a counter, which is joined with its stored value.
    /// </summary>
    internal static class PersistedEntryType
    {
        public const EntryType None = EntryType.PersistedCacheEntry;
        public const EntryType Counter = EntryType.Counter;
    }
}
