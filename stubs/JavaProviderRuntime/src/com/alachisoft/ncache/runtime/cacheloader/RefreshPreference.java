// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: when a dataset is refreshed.
package com.alachisoft.ncache.runtime.cacheloader;

public enum RefreshPreference {
    RefreshNow, RefreshOnNextTimeOfDay
}
