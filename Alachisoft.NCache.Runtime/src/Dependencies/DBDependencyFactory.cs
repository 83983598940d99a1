/*
 * Builds DBCacheDependency objects, whose setters are internal and so cannot be set by outside
 * callers. The two methods differ only in the DBDependencyType they set.
 */
namespace Alachisoft.NCache.Runtime.Dependencies
{
    /// <summary>
    /// Makes database dependencies of either kind.
    /// </summary>
    public static class DBDependencyFactory
    {
        public static DBCacheDependency CreateSqlCacheDependency(string connectionString, string primaryKey)
        {
            return new DBCacheDependency { Type = DBDependencyType.Sql, ConnectionString = connectionString, PrimaryKey = primaryKey };
        }

        public static DBCacheDependency CreateOleDbCacheDependency(string connectionString, string primaryKey)
        {
            return new DBCacheDependency { Type = DBDependencyType.OleDb, ConnectionString = connectionString, PrimaryKey = primaryKey };
        }
    }
}
