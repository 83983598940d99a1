/*
 * Byte-sized tags for three kinds of exported persistence items.
 */
namespace Alachisoft.NCache.PersistenceProviders.Management
{
    public enum PersistenceExportItemType : byte
    {
        CacheItem =0,
        DatastructureCacheItem =1,
        DatastructureEntry =2,
    }
}
