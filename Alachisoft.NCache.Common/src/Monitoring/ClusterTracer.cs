namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>Cache id written by cluster event sources when a caller passes none.</summary>
    public static class ClusterTracer
    {
        public static string CacheId { get; set; } = string.Empty;
    }
}
