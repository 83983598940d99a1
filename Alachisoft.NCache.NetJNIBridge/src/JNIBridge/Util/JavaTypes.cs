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
        decimalType,

        // The names the provider utilities parse a named tag's recorded type from.
        INTEGER = intType,
        LONG = longType,
        FLOAT = floatType,
        DOUBLE = doubleType,
        STRING = stringType,
        CHAR = charType,
        BOOLEAN = booleanType,
        DATE_TIME = dateType,
        DECIMAL = decimalType
    }
}
