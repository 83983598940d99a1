/*
 * Row linking a state id to a cache and a cache type. All three ids together form the key.
 */
namespace QuaroTix.DataSource.Models
{
    public class CacheStateInformation
    {
        public string StateId { get; set; }
        public long CacheInfoId { get; set; }
        public long CacheTypeId { get; set; }
        public string CreatedOn { get; set; }
    }
}
