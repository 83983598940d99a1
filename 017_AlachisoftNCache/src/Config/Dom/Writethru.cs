using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The write-through providers of a cache.</summary>
    [Serializable]
    public class Writethru
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; }

        [ConfigurationSection("provider")]
        public Provider[] Providers { get; set; } = new Provider[0];
    }
}
