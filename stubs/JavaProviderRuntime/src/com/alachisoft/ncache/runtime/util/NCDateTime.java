// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a date held as .NET ticks (100 ns since 0001-01-01).
package com.alachisoft.ncache.runtime.util;

import java.util.Date;

public class NCDateTime {
    static final long EPOCH_TICKS = 621355968000000000L;

    private final long ticks;

    public NCDateTime(long ticks) { this.ticks = ticks; }

    public NCDateTime(Date date) { this(HelperFxn.getUTCTicks(date)); }

    public long getTicks() { return ticks; }

    public Date getDate() { return new Date((ticks - EPOCH_TICKS) / 10000); }
}
