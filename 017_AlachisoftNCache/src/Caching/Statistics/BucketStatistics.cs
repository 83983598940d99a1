namespace Alachisoft.NCache.Caching.Statistics
{
    /// <summary>How many items a bucket holds and their size in bytes.</summary>
    public class BucketStatistics
    {
        public long Count { get; set; }

        public long DataSize { get; set; }
    }
}
