// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: SQL parameter enums by number.
package com.alachisoft.ncache.utility.dependencies;

import com.alachisoft.ncache.runtime.dependencies.*;

public class SQLCacheDependencyUtil {
    public static CmdParamsType getCmdParamsType(int value) { return CmdParamsType.forValue(value); }
    public static SqlParamDirection getSqlParamDirection(int value) { return SqlParamDirection.forValue(value); }
    public static SqlDataRowVersion getSqlDataRowVersion(int value) { return SqlDataRowVersion.forValue(value); }
    public static SqlCmpOptions getSqlCmpOptions(int value) { return SqlCmpOptions.forValue(value); }

    public static int getEnumValue(Enum<?> value) {
        if (value instanceof CmdParamsType) return ((CmdParamsType) value).value();
        if (value instanceof SqlParamDirection) return ((SqlParamDirection) value).value();
        if (value instanceof SqlDataRowVersion) return ((SqlDataRowVersion) value).value();
        if (value instanceof SqlCmpOptions) return ((SqlCmpOptions) value).value();
        return value.ordinal();
    }
}
