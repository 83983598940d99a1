// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: versions of a bridged item.
package com.alachisoft.ncache.runtime.bridge;

public enum BridgeItemVersion {
    OldVersion, SameVersion, LatestVersion
}
