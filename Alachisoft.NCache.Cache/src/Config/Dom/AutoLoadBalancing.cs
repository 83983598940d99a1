using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>When a clustered cache spreads its data again over its members.</summary>
    [Serializable]
    public class AutoLoadBalancing
    {
        /// <summary>How far above the average a member's share may grow before its buckets move, in percent.</summary>
        [ConfigurationAttribute("auto-balancing-threshold")]
        public int Threshold { get; set; } = 60;
    }
}
