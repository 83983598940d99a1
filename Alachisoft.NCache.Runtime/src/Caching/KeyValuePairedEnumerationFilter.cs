namespace Alachisoft.NCache.Runtime.Caching
{
    /// <summary>
    /// Which half of a key/value collection an enumeration returns; sent as one byte.
    /// </summary>
    public enum KeyValuePairedEnumerationFilter : byte
    {
        All = 0,
        Keys,
        Values
    }
}
