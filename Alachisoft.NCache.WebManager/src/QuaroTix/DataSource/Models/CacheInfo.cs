/*
 * Entity for one row of cache_info: a cache's config id, name, node list and type id.
 */
namespace QuaroTix.DataSource.Models
{
    public class CacheInfo
    {
        public long Id { get; set; }
        public string ConfigId { get; set; }
        public string CacheName { get; set; }
        public string CacheNodes { get; set; }
        public long CacheTypeId { get; set; }
        
    }
}
