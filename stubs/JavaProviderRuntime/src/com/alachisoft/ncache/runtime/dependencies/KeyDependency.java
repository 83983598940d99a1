// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: dependency on other cache keys.
package com.alachisoft.ncache.runtime.dependencies;

import java.util.Collection;

public class KeyDependency extends CacheDependency {
    private Collection<String> cacheKeys;
    private long startAfterTicks;
    private KeyDependencyType keyDependencyType = KeyDependencyType.UpdateOrRemove;

    public Collection<String> getCacheKeys() { return cacheKeys; }
    public void setCacheKeys(Collection<String> cacheKeys) { this.cacheKeys = cacheKeys; }
    public long getStartAfterTicks() { return startAfterTicks; }
    public void setStartAfterTicks(long startAfterTicks) { this.startAfterTicks = startAfterTicks; }
    public KeyDependencyType getKeyDependencyType() { return keyDependencyType; }
    public void setKeyDependencyType(KeyDependencyType keyDependencyType) { this.keyDependencyType = keyDependencyType; }
}
