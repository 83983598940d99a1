// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: conflict resolution actions, in the cache's order.
package com.alachisoft.ncache.runtime.bridge;

public enum ResolutionAction {
    KeepExistingValue, ReplaceExistingValue;

    public int value() { return ordinal(); }
}
