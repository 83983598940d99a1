// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: dependency on a database row.
package com.alachisoft.ncache.runtime.dependencies;

public class DBCacheDependency extends CacheDependency {
    private String connectionString;
    private String primaryKey;
    private DBDependencyType dbDependencyType;

    public DBCacheDependency() { }

    DBCacheDependency(String connectionString, String primaryKey, DBDependencyType type) {
        this.connectionString = connectionString;
        this.primaryKey = primaryKey;
        this.dbDependencyType = type;
    }

    public String getConnectionString() { return connectionString; }
    public String getPrimaryKey() { return primaryKey; }
    public DBDependencyType getDBDependencyType() { return dbDependencyType; }
}
