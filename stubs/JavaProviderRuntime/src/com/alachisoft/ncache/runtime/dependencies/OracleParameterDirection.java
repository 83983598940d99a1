// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: Oracle parameter directions, numbered as in .NET.
package com.alachisoft.ncache.runtime.dependencies;

public enum OracleParameterDirection {
    Input(1),
    Output(2),
    InputOutput(3),
    ReturnValue(6);

    private final int value;

    OracleParameterDirection(int value) { this.value = value; }

    public int value() { return value; }

    public static OracleParameterDirection forValue(int value) {
        for (OracleParameterDirection e : values()) if (e.value == value) return e;
        return null;
    }
}
