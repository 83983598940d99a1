using System;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// What a client process tells the metric server about the cache it uses.
    /// </summary>
    [Serializable]
    public class ClientMetaData
    {
        public string CacheName { get; set; }

        public string CacheConfigId { get; set; }

        public string BindIP { get; set; }
    }
}
