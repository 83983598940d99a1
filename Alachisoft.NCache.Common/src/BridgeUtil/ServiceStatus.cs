namespace Alachisoft.NCache.Common.BridgeUtil
{
    /// <summary>The status codes a node reports for a bridge (Management.BridgeStatus.Status).</summary>
    public static class ServiceStatus
    {
        public const int STOPPED = 3;
        public const int RUNNING = 5;
    }

    /// <summary>Role of a target cache as a bridge configuration writes it, compared by name.</summary>
    public enum BridgeCacheStatus
    {
        ACTIVE,
        PASSIVE
    }
}
