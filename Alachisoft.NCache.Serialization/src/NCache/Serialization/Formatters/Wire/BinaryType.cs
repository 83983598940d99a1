namespace Alachisoft.NCache.Serialization.Formatters.Wire
{
    /// <summary>Member type codes of a class or array record (BinaryTypeEnumeration).</summary>
    internal enum BinaryType : byte
    {
        Primitive = 0,
        String = 1,
        Object = 2,
        SystemClass = 3,
        Class = 4,
        ObjectArray = 5,
        StringArray = 6,
        PrimitiveArray = 7,
    }
}
