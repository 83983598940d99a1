using Alachisoft.NCache.Caching;

namespace Alachisoft.NCache.DataPersistence.StorageUnit.Common
{
    /// <summary>
    /// The cache as the persistence store sees it: where it reads the entries it writes out.
    /// </summary>
    internal interface IDataPersistenceObserver
    {
        CacheEntry GetCacheEntry(string key);
    }
}
