namespace Alachisoft.NCache.Caching.Util
{
    /// <summary>
    /// The cache a component is made for, as the component names it.
    /// </summary>
    internal class CacheInfo
    {
        public string Name { get; set; }
    }
}
