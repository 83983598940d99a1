namespace Alachisoft.NCache.Runtime.CacheManagement
{
    /// <summary>
    /// A cache's name, topology and whether it runs.
    /// </summary>
    public class CacheHealth
    {
        public string CacheName { get; set; }

        public CacheTopology Topology { get; set; }

        public CacheStatus Status { get; set; }
    }
}
