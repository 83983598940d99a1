// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: date helpers.
package com.alachisoft.ncache.runtime.util;

import java.util.Date;

public class HelperFxn {
    public static long getUTCTicks(Date date) { return date.getTime() * 10000 + NCDateTime.EPOCH_TICKS; }
}
