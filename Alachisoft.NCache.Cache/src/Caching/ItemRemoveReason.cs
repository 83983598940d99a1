namespace Alachisoft.NCache.Caching
{
    /// <summary>
    /// Why an item left the cache.
    /// </summary>
    public enum ItemRemoveReason
    {
        /// <summary>Its expiration passed.</summary>
        Expired,
        /// <summary>A user or the cache removed it.</summary>
        Removed,
        /// <summary>An item or source it depended on changed.</summary>
        DependencyChanged
    }
}
