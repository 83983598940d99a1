using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>
    /// <c>&lt;conflict-resolver&gt;</c> of a cache's settings: the user's resolver a bridge calls when
    /// both sites changed an item, and the parameters it gets.
    /// </summary>
    [Serializable]
    public class ConflictResolver
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; } = true;

        [ConfigurationSection("provider")]
        public ProviderAssembly Provider { get; set; }

        [ConfigurationSection("parameter")]
        public Parameter[] Parameters { get; set; }
    }
}
