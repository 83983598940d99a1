// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: type codes of dependencies.
package com.alachisoft.ncache.utility.dependencies;

import com.alachisoft.ncache.runtime.dependencies.*;

public class DependencyUtil {
    public static int getDependencyTypeInfo(CacheDependency dependency) {
        if (dependency instanceof KeyDependency) return 1;
        if (dependency instanceof FileDependency) return 2;
        if (dependency instanceof DBCacheDependency) return 4;
        if (dependency instanceof SqlCacheDependency) return 5;
        if (dependency instanceof OracleCacheDependency) return 6;
        return 3;
    }

    public static int getDBDependencyTypeInfo(Object type) { return ((DBDependencyType) type).ordinal(); }

    public static int getCommandTypeInfo(Object type) { return ((CommandType) type).value(); }

    public static CommandType getCommandType(int type) { return CommandType.forValue(type); }
}
