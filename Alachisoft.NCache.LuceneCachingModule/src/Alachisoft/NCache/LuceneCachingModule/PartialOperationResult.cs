namespace Alachisoft.NCache.Cache.Extensibility.Module
{
    /// <summary>Where a module call goes when the cluster is not fully running.</summary>
    public enum PartialOperationResult
    {
        Success,
        OperationForwardedToTarget,
        OperationForwardedToReplica,
        OperationIgnored
    }
}
