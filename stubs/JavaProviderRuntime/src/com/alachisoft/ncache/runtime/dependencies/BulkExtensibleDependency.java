// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a user-written dependency evaluated in bulk.
package com.alachisoft.ncache.runtime.dependencies;

public abstract class BulkExtensibleDependency extends ExtensibleDependency {
    private boolean expired;

    public abstract void evaluateBulk(Iterable<BulkExtensibleDependency> dependencies);

    public void expire() { expired = true; }

    @Override
    public boolean hasChanged() { return expired; }
}
