// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: SQL parameter directions, numbered as in .NET.
package com.alachisoft.ncache.runtime.dependencies;

public enum SqlParamDirection {
    Input(1),
    Output(2),
    InputOutput(3),
    ReturnValue(6);

    private final int value;

    SqlParamDirection(int value) { this.value = value; }

    public int value() { return value; }

    public static SqlParamDirection forValue(int value) {
        for (SqlParamDirection e : values()) if (e.value == value) return e;
        return null;
    }
}
