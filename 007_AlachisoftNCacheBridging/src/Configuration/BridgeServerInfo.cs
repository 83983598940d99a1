namespace Alachisoft.NCache.Cache.Config.Dom
{
    /// <summary>A server of a cache on the bridge, tried in order of priority.</summary>
    public class BridgeServerInfo
    {
        public string ServerName { get; set; }
        public int Priority { get; set; }
    }
}
