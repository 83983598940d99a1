// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: item priority, numbered as the cache numbers it.
package com.alachisoft.ncache.runtime;

public enum CacheItemPriority {
    Low(1),
    BelowNormal(2),
    Normal(3),
    AboveNormal(4),
    High(5),
    NotRemovable(6),
    Default(7);

    private final int value;

    CacheItemPriority(int value) { this.value = value; }

    public int value() { return value; }

    public static CacheItemPriority forValue(int value) {
        for (CacheItemPriority e : values()) if (e.value == value) return e;
        return null;
    }
}
