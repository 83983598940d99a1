// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: string compare options, numbered as in .NET.
package com.alachisoft.ncache.runtime.dependencies;

public enum SqlCmpOptions {
    None(0),
    IgnoreCase(1),
    IgnoreNonSpace(2),
    IgnoreKanaType(8),
    IgnoreWidth(16),
    BinarySort2(16384),
    BinarySort(32768);

    private final int value;

    SqlCmpOptions(int value) { this.value = value; }

    public int value() { return value; }

    public static SqlCmpOptions forValue(int value) {
        for (SqlCmpOptions e : values()) if (e.value == value) return e;
        return null;
    }
}
