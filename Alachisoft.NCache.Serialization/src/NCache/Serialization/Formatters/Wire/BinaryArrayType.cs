namespace Alachisoft.NCache.Serialization.Formatters.Wire
{
    /// <summary>Shape codes of a BinaryArray record (BinaryArrayTypeEnumeration).</summary>
    internal enum BinaryArrayType : byte
    {
        Single = 0,
        Jagged = 1,
        Rectangular = 2,
        SingleOffset = 3,
        JaggedOffset = 4,
        RectangularOffset = 5,
    }
}
