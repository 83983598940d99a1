namespace Alachisoft.NCache.Common.Enum
{
    /// <summary>
    /// How a cache stores the values it is given.
    /// </summary>
    public enum SerializationFormat
    {
        Binary,
        Json
    }
}
