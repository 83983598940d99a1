namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Absolute expiration runs from the time the item is added; sliding from its last access.
    /// </summary>
    public enum ExpirationType
    {
        None = 0,
        Absolute = 1,
        Sliding = 2
    }
}
