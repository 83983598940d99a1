using Alachisoft.NCache.Caching;
using Alachisoft.NCache.Common.Caching;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// A cache item in the form the persistence store keeps it.
    /// </summary>
    public interface IPersistedCacheEntry
    {
        EntryType Type { get; }

        CacheEntry GetEntry();
    }
}
