// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: told when a notify dependency changes.
package com.alachisoft.ncache.runtime.dependencies;

public interface DependencyChangedListener {
    void dependencyChanged(Object sender);
}
