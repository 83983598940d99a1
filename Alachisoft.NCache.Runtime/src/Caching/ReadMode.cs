namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Whether a read that misses the cache goes on to the data source.
    /// </summary>
    public enum ReadMode : byte
    {
        None,
        ReadThru,
        /// <summary>Read from the data source even when the cache holds the item.</summary>
        ReadThruForced
    }
}
