// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: when a key dependency fires.
package com.alachisoft.ncache.runtime.dependencies;

public enum KeyDependencyType {
    UpdateOrRemove, RemoveOnly
}
