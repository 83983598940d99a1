// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: SQL command kinds, numbered as in .NET.
package com.alachisoft.ncache.runtime.dependencies;

public enum CommandType {
    Text(1),
    StoredProcedure(4);

    private final int value;

    CommandType(int value) { this.value = value; }

    public int value() { return value; }

    public static CommandType forValue(int value) {
        for (CommandType e : values()) if (e.value == value) return e;
        return null;
    }
}
