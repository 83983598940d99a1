namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// The kind of distributed data structure an entry holds; sent as one byte, so values stay
    /// below 256.
    /// </summary>
    public enum DistributedDataType : byte
    {
        None = 0,
        List,
        Queue,
        Set,
        Dictionary,
        Counter,
        HashSet,
        HashVector,
        /// <summary>The counter's name in another version.</summary>
        AtomicLong = Counter
    }
}
