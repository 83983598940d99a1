namespace Alachisoft.NCache.Caching
{
    /// <summary>Settings of a running cache that change without a restart; each layer takes its own and hands them on to the layer below.</summary>
    public class HotConfig
    {
        /// <summary>The most bytes the items may take.</summary>
        public long CacheMaxSize { get; set; }

        /// <summary>Seconds between two cleanups.</summary>
        public int CleanInterval { get; set; }

        public bool EvictionEnabled { get; set; }

        /// <summary>"lru", "lfu" or "priority".</summary>
        public string EvictionPolicy { get; set; }

        /// <summary>The percentage of the items evicted at a time.</summary>
        public decimal EvictionRatio { get; set; }

        public Config.Dom.Log Log { get; set; }
    }
}
