using Alachisoft.NCache.Common.Configuration;

namespace Alachisoft.NCache.Cache.Config.Dom
{
    /// <summary>A server of a cache on the bridge, tried in order of priority.</summary>
    public class BridgeServerInfo
    {
        [ConfigurationAttribute("name")]
        public string ServerName { get; set; }
        public int Priority { get; set; }
    }
}
