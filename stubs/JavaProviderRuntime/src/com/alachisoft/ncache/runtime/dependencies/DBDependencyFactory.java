// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: makes database dependencies.
package com.alachisoft.ncache.runtime.dependencies;

public class DBDependencyFactory {
    public static DBCacheDependency createSqlCacheDependency(String connectionString, String dbCacheKey) {
        return new DBCacheDependency(connectionString, dbCacheKey, DBDependencyType.Sql);
    }

    public static DBCacheDependency createOleDbCacheDependency(String connectionString, String dbCacheKey) {
        return new DBCacheDependency(connectionString, dbCacheKey, DBDependencyType.OleDb);
    }
}
