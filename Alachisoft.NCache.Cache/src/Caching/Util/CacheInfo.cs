namespace Alachisoft.NCache.Caching.Util
{
    /// <summary>
    /// The cache a component is made for, as the component names it.
    /// </summary>
    internal class CacheInfo
    {
        public string Name { get; set; }

        /// <summary>The cache's definition.</summary>
        public Alachisoft.NCache.Config.Dom.CacheServerConfig Configuration { get; set; }
    }
}
