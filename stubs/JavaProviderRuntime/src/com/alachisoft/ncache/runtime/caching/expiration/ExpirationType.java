// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: expiration kinds, in the cache's order.
package com.alachisoft.ncache.runtime.caching.expiration;

public enum ExpirationType {
    None, Absolute, Sliding
}
