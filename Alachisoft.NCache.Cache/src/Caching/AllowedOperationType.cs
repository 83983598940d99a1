namespace Alachisoft.NCache.Caching
{
    /// <summary>The kinds of call a cache may refuse while it is not fully up (joining, in maintenance).</summary>
    public enum AllowedOperationType
    {
        READ,
        WRITE,
        ALLOW_CLIENTS,
        ASYNC_OPERTION,
        GET_CLUSTER_MEMBERS
    }
}
