namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// Whether a user value is a plain cache item or the content of a distributed data type.
    /// </summary>
    public enum UserObjectType
    {
        CacheItem,
        DistributedDataType
    }
}
