using System;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// What a bridge tells the metric server about one cache it replicates to.
    /// </summary>
    [Serializable]
    public class BridgeCacheMetaData
    {
        public string BridgeId { get; set; }

        public string BridgeConfigId { get; set; }

        public string CacheId { get; set; }

        public string SessionId { get; set; }
    }
}
