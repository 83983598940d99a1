// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a user-written dependency that reports its own changes.
package com.alachisoft.ncache.runtime.dependencies;

public abstract class NotifyExtensibleDependency extends ExtensibleDependency {
    private DependencyChangedListener listener;

    public DependencyChangedListener getDependencyChangedListener() { return listener; }

    public void setDependencyChangedListener(DependencyChangedListener listener) { this.listener = listener; }

    protected void dependencyChanged() {
        if (listener != null) listener.dependencyChanged(this);
    }

    @Override
    public boolean hasChanged() { return false; }
}
