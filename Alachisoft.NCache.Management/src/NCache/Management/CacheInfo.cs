namespace Alachisoft.NCache.Management
{
    /// <summary>A cache this node has: its name, its configuration and the process that runs it (0 while it is stopped).</summary>
    public class CacheInfo
    {
        public string CacheName { get; set; }

        public Config.Dom.CacheServerConfig CacheProps { get; set; }

        public int CacheProcessId { get; set; }
    }
}
