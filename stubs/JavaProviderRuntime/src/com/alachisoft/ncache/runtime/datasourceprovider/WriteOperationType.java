// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: write-through operation kinds, in the cache's order.
package com.alachisoft.ncache.runtime.datasourceprovider;

public enum WriteOperationType {
    Add, Update, Delete
}
