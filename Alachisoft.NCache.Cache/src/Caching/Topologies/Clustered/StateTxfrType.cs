namespace Alachisoft.NCache.Caching.Topologies.Clustered
{
    /// <summary>The kinds of a caching module's bucket transfer a member asks for.</summary>
    public static class StateTxfrType
    {
        /// <summary>A replica takes its coordinator's buckets one at a time.</summary>
        public const byte PARTIAL_PER_BUCKET = 2;
    }
}
