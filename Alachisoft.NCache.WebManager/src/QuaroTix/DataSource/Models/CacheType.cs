/*
 * Lookup row for cache_type. CacheType1 maps to the cache_type column.
 */
namespace QuaroTix.DataSource.Models
{
    public class CacheType
    {
        public long Id { get; set; }
        public string CacheType1 { get; set; }
    }
}
