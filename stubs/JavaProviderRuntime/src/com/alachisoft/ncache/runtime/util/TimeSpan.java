// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a time span counted in .NET ticks (100 ns).
package com.alachisoft.ncache.runtime.util;

public class TimeSpan {
    private final long ticks;

    public TimeSpan() { this(0); }

    public TimeSpan(long ticks) { this.ticks = ticks; }

    public long getTotalTicks() { return ticks; }

    public long getTotalMiliSeconds() { return ticks / 10000; }
}
