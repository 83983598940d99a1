namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// The Oracle type of a command parameter of an Oracle dependency.
    /// </summary>
    public enum OracleCmdParamsType
    {
        BFile,
        Blob,
        Byte,
        Char,
        Clob,
        Date,
        Decimal,
        Double,
        Long,
        LongRaw,
        Int16,
        Int32,
        Int64,
        IntervalDS,
        IntervalYM,
        NClob,
        NChar,
        NVarchar2,
        Raw,
        RefCursor,
        Single,
        TimeStamp,
        TimeStampLTZ,
        TimeStampTZ,
        Varchar2,
        XmlType
    }
}
