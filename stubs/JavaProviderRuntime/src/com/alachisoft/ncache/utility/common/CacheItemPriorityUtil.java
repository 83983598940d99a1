// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: item priority by number.
package com.alachisoft.ncache.utility.common;

import com.alachisoft.ncache.runtime.CacheItemPriority;

public class CacheItemPriorityUtil {
    public static int getCacheItemPriorityInfo(CacheItemPriority priority) { return priority.value(); }

    public static CacheItemPriority getCacheItemPriority(int value) { return CacheItemPriority.forValue(value); }
}
