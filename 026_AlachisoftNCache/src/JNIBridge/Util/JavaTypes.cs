namespace Alachisoft.NCache.JNIBridge.Util
{
    /// <summary>
    /// Identifies the Java value type being passed; numbering starts at 1.
    /// </summary>
    public enum JavaTypes
    {
        intType = 1,
        longType,
        floatType,
        doubleType,
        stringType,
        charType,
        booleanType,
        dateType,
        decimalType
    }
}
