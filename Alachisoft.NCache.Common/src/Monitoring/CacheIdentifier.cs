using System;

namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>
    /// Names a cache for monitoring: its name and the id of the configuration it runs, which tells
    /// apart caches of the same name on different clusters.
    /// </summary>
    [Serializable]
    public class CacheIdentifier
    {
        public string CacheId { get; set; }

        public string ConfigId { get; set; }
    }
}
