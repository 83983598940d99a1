namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>The form a cache keeps its items' values in: the clients' bytes, or objects.</summary>
    public enum DataFormat
    {
        Binary,
        Object
    }
}
