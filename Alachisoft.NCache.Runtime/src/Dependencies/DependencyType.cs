namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// The concrete kind of a CacheDependency; its number is the first byte of a serialized
    /// dependency. The upper-case names are the same kinds under the names older callers use.
    /// </summary>
    public enum DependencyType
    {
        CacheDependency = 0,
        KeyDependency,
        FileDependency,
        SqlDependency,
        OracleDependency,
        DBCacheDependency,
        AggregateDependency,
        CustomDependency,
        ExtensibleDependency,

        KEY_DEPENDENCY = KeyDependency,
        FILE_DEPENDENCY = FileDependency,
        SQL_CACHE_DEPENDENCY = SqlDependency,
        ORACLE_CACHE_DEPENDENCY = OracleDependency,
        DB_CACHE_DEPENDENCY = DBCacheDependency,
        AGGREGATE_CACHE_DEPENDENCY = AggregateDependency
    }
}
