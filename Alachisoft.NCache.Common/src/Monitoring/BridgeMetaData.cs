using System;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// What a bridge node tells the metric server about itself.
    /// </summary>
    [Serializable]
    public class BridgeMetaData
    {
        public string BridgeName { get; set; }

        public string BridgeConfigId { get; set; }

        public string CacheId { get; set; }

        public string EnvironmentName { get; set; }

        public string SessionId { get; set; }

        public bool IsReplica { get; set; }

        public string Server { get; set; }
    }
}
