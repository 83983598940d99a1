// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: base of user-written dependencies.
package com.alachisoft.ncache.runtime.dependencies;

public abstract class ExtensibleDependency extends CacheDependency {
    public boolean initialize() { return true; }

    public abstract boolean hasChanged();
}
