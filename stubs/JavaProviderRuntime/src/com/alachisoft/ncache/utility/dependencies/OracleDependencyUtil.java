// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: Oracle parameter enums by number.
package com.alachisoft.ncache.utility.dependencies;

import com.alachisoft.ncache.runtime.dependencies.*;

public class OracleDependencyUtil {
    public static OracleCmdParamsType getOracleCmdParamsType(int value) { return OracleCmdParamsType.values()[value]; }
    public static OracleParameterDirection getOracleParameterDirection(int value) { return OracleParameterDirection.forValue(value); }

    public static int getEnumValue(Enum<?> value) {
        if (value instanceof OracleParameterDirection) return ((OracleParameterDirection) value).value();
        return value.ordinal();
    }
}
