/*
 * Byte codes for the primitive values the reader and writer handle. Any byte not listed, such as 0
 * or 4, makes ReadPrimitiveValue throw.
 */
namespace Alachisoft.NCache.Serialization.Formatters.Wire
{
    /// <summary>Primitive type codes (PrimitiveTypeEnumeration); 4 is unused.</summary>
    internal enum PrimitiveType : byte
    {
        Boolean = 1,
        Byte = 2,
        Char = 3,
        Decimal = 5,
        Double = 6,
        Int16 = 7,
        Int32 = 8,
        Int64 = 9,
        SByte = 10,
        Single = 11,
        TimeSpan = 12,
        DateTime = 13,
        UInt16 = 14,
        UInt32 = 15,
        UInt64 = 16,
        Null = 17,
        String = 18,
    }
}
