using Alachisoft.NCache.DataPersistence.StorageUnit;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        /// <summary>The cache's persistence store; null when the cache is not persisted.</summary>
        internal IStorageLogicUnit DataPersistenceStore { get; set; }
    }
}
