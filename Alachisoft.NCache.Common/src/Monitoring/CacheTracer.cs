namespace Alachisoft.NCache.Common.Monitoring
{
    /// <summary>Cache id written by server event sources when a caller passes none.</summary>
    public static class CacheTracer
    {
        public static string CacheId { get; set; } = string.Empty;
    }
}
