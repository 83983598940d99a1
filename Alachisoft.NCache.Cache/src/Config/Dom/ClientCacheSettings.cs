using System;

namespace Alachisoft.NCache.Config.Dom
{
    /// <summary>The settings of a client cache: what kind of client cache it is (<c>full-data</c> keeps whole datasets).</summary>
    [Serializable]
    public class ClientCacheSettings
    {
        [Common.Configuration.ConfigurationAttribute("type")]
        public string Type { get; set; }

        /// <summary>The name of the cache the client cache keeps items of.</summary>
        [Common.Configuration.ConfigurationAttribute("server-cache")]
        public string ServerCache { get; set; }
    }
}
