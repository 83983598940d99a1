// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: database dependency kinds.
package com.alachisoft.ncache.runtime.dependencies;

public enum DBDependencyType {
    Sql, OleDb
}
