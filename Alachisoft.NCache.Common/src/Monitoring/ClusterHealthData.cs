using System;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Cluster health one cache server sends; the metric server does not keep it yet.
    /// </summary>
    [Serializable]
    public class ClusterHealthData
    {
        public string CacheId { get; set; }
    }
}
