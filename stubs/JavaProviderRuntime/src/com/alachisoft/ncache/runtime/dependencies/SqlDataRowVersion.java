// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: data row versions, numbered as in .NET.
package com.alachisoft.ncache.runtime.dependencies;

public enum SqlDataRowVersion {
    Original(256),
    Current(512),
    Proposed(1024),
    Default(1536);

    private final int value;

    SqlDataRowVersion(int value) { this.value = value; }

    public int value() { return value; }

    public static SqlDataRowVersion forValue(int value) {
        for (SqlDataRowVersion e : values()) if (e.value == value) return e;
        return null;
    }
}
