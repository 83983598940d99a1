using System.Data;

namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// The SQL Server type of a command parameter of a SQL dependency; each member bears the name
    /// and the number of the System.Data.SqlDbType member it stands for.
    /// </summary>
    public enum CmdParamsType
    {
        BigInt = (int)SqlDbType.BigInt,
        Binary = (int)SqlDbType.Binary,
        Bit = (int)SqlDbType.Bit,
        Char = (int)SqlDbType.Char,
        DateTime = (int)SqlDbType.DateTime,
        Decimal = (int)SqlDbType.Decimal,
        Float = (int)SqlDbType.Float,
        Int = (int)SqlDbType.Int,
        Money = (int)SqlDbType.Money,
        NChar = (int)SqlDbType.NChar,
        NVarChar = (int)SqlDbType.NVarChar,
        Real = (int)SqlDbType.Real,
        UniqueIdentifier = (int)SqlDbType.UniqueIdentifier,
        SmallDateTime = (int)SqlDbType.SmallDateTime,
        SmallInt = (int)SqlDbType.SmallInt,
        SmallMoney = (int)SqlDbType.SmallMoney,
        TinyInt = (int)SqlDbType.TinyInt,
        VarBinary = (int)SqlDbType.VarBinary,
        VarChar = (int)SqlDbType.VarChar,
        Xml = (int)SqlDbType.Xml,
        Udt = (int)SqlDbType.Udt,
        Structured = (int)SqlDbType.Structured,
        Date = (int)SqlDbType.Date,
        Time = (int)SqlDbType.Time,
        DateTime2 = (int)SqlDbType.DateTime2,
        DateTimeOffset = (int)SqlDbType.DateTimeOffset
    }
}
