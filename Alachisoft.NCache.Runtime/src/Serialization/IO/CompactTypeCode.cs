namespace Alachisoft.NCache.Runtime.Serialization.IO
{
    /// <summary>
    /// The one-byte tag that CompactWriter.WriteObject puts before every value, telling
    /// CompactReader.ReadObject how the value that follows is laid out.
    /// </summary>
    internal enum CompactTypeCode : byte
    {
        Null = 0,
        Boolean,
        Byte,
        SByte,
        Char,
        Int16,
        UInt16,
        Int32,
        UInt32,
        Int64,
        UInt64,
        Single,
        Double,
        Decimal,
        String,
        DateTime,
        TimeSpan,
        Guid,
        ByteArray,
        Enum,
        Array,
        List,
        Dictionary,
        Compact,
        Surrogate
    }
}
