// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: names, stack traces and dependency kinds of objects.
package com.alachisoft.ncache.utility.common;

import java.io.PrintWriter;
import java.io.StringWriter;
import com.alachisoft.ncache.runtime.dependencies.BulkExtensibleDependency;
import com.alachisoft.ncache.runtime.dependencies.ExtensibleDependency;
import com.alachisoft.ncache.runtime.dependencies.NotifyExtensibleDependency;

public class CommonUtil {
    public static String getObjectFullName(Object value) { return value == null ? null : value.getClass().getName(); }

    public static String getObjectNameForTypeInfo(Object value) { return getObjectFullName(value); }

    public static String getStackTrace(Throwable throwable) {
        StringWriter text = new StringWriter();
        throwable.printStackTrace(new PrintWriter(text));
        return text.toString();
    }

    /** 0 extensible, 1 bulk extensible, 2 notify extensible; -1 for anything else. */
    public static int getDependencyType(Object value) {
        if (value instanceof BulkExtensibleDependency) return 1;
        if (value instanceof NotifyExtensibleDependency) return 2;
        if (value instanceof ExtensibleDependency) return 0;
        return -1;
    }

    /** The provider's class name; a class name given as a string comes back as it is. */
    public static String getProviderType(Object value) {
        if (value == null) return null;
        return value instanceof String ? (String) value : value.getClass().getName();
    }
}
