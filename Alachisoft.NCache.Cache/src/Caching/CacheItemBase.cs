namespace Alachisoft.NCache.Caching
{
    /// <summary>What every item the cache stores has: its value.</summary>
    public abstract class CacheItemBase
    {
        public abstract object Value { get; set; }
    }
}
