namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Whether a key dependency fires when a master key is updated or removed, or only when it is
    /// removed.
    /// </summary>
    public enum KeyDependencyType
    {
        UpdateOrRemove = 0,
        RemoveOnly = 1
    }

    /// <summary>
    /// The database a DBCacheDependency polls; ORACLE names the OleDb kind.
    /// </summary>
    public enum DBDependencyType
    {
        Sql = 0,
        OleDb = 1,

        SQL = Sql,
        ORACLE = OleDb
    }

    /// <summary>
    /// How the command text of a SQL dependency is read; the numbers are those of
    /// System.Data.CommandType.
    /// </summary>
    public enum SqlCommandType
    {
        Text = 1,
        StoredProcedure = 4
    }

    /// <summary>
    /// How the command text of an Oracle dependency is read; numbered as SqlCommandType.
    /// </summary>
    public enum OracleCommandType
    {
        Text = 1,
        StoredProcedure = 4
    }

    /// <summary>
    /// The direction of a SQL command parameter, numbered as System.Data.ParameterDirection.
    /// </summary>
    public enum SqlParamDirection
    {
        Input = 1,
        Output = 2,
        InputOutput = 3,
        ReturnValue = 6
    }

    /// <summary>
    /// The direction of an Oracle command parameter, numbered as System.Data.ParameterDirection.
    /// </summary>
    public enum OracleParameterDirection
    {
        Input = 1,
        Output = 2,
        InputOutput = 3,
        ReturnValue = 6
    }

    /// <summary>
    /// The row version a SQL parameter takes its source column from, numbered as
    /// System.Data.DataRowVersion.
    /// </summary>
    public enum SqlDataRowVersion
    {
        Original = 256,
        Current = 512,
        Proposed = 1024,
        Default = 1536
    }

    /// <summary>
    /// String comparison options of a SQL parameter, numbered as System.Data.SqlTypes.SqlCompareOptions.
    /// </summary>
    public enum SqlCmpOptions
    {
        None = 0,
        IgnoreCase = 1,
        IgnoreNonSpace = 2,
        IgnoreKanaType = 8,
        IgnoreWidth = 16,
        BinarySort2 = 16384,
        BinarySort = 32768
    }
}
