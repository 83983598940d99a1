namespace Alachisoft.NCache.Runtime.BinaryProtocol
{
    /// <summary>
    /// The one-byte type tag that BinaryProtocolUtils.WriteObject puts before a value.
    /// </summary>
    public enum BinaryProtocolDataType : byte
    {
        Null = 0,
        Byte,
        SByte,
        Short,
        UShort,
        Int,
        UInt,
        Long,
        ULong,
        Float,
        Double,
        Decimal,
        Bool,
        Char,
        String,
        DateTime
    }
}
