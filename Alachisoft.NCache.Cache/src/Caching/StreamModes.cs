namespace Alachisoft.NCache.Caching
{
    /// <summary>How a client opens an item as a stream: to read it, or to write it (one writer at a time).</summary>
    public enum StreamModes
    {
        Read,
        Write
    }
}
