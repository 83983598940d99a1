using System;
using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary><c>&lt;custom-dependency&gt;</c> of a cache's settings: the user's dependency providers.</summary>
    [Serializable]
    public class CustomDependencyProvider
    {
        [ConfigurationAttribute("enabled")]
        public bool Enabled { get; set; } = true;

        [ConfigurationSection("provider")]
        public Provider[] Providers { get; set; }
    }
}
