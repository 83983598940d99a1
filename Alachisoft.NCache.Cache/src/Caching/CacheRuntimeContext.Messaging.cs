using Alachisoft.NCache.Caching.Messaging;

namespace Alachisoft.NCache.Caching
{
    public partial class CacheRuntimeContext
    {
        public MessageManager MessageManager { get; } = new MessageManager();

        /// <summary>The cache's counter collector; null while the cache collects no counters (the collectors wait on the monitoring layer).</summary>
        public Statistics.StatisticCounter PerfStatsColl { get; set; }
    }
}
