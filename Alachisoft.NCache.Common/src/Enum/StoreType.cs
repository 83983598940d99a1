namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>The kind of store a tool creates or accepts.</summary>
    public enum StoreType
    {
        DistributedCache,
        PubSubMessaging,
        LocalCache,
        InProc
    }
}
