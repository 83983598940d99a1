namespace Alachisoft.NCache.Runtime
{
    /// <summary>
    /// How readily an item may be evicted; items of lower priority go first.
    /// </summary>
    public enum CacheItemPriority : sbyte
    {
        Low = 1,
        BelowNormal = 2,
        Normal = 3,
        AboveNormal = 4,
        High = 5,
        NotRemovable = 6,
        Default = 7
    }
}
