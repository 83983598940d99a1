// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: value type checks and conversions.
package com.alachisoft.ncache.utility.common;

import java.math.BigDecimal;
import java.util.AbstractMap;
import java.util.Date;

public class DataTypeUtil {
    /** 1 int, 2 long, 3 float, 4 double, 5 string, 6 char, 7 boolean, 8 date, 9 decimal; 0 any other. */
    public static int getType(Object value) {
        if (value instanceof Integer) return 1;
        if (value instanceof Long) return 2;
        if (value instanceof Float) return 3;
        if (value instanceof Double) return 4;
        if (value instanceof String) return 5;
        if (value instanceof Character) return 6;
        if (value instanceof Boolean) return 7;
        if (value instanceof Date) return 8;
        if (value instanceof BigDecimal) return 9;
        return 0;
    }

    public static String getStringFromDecimal(BigDecimal value) { return value == null ? null : value.toPlainString(); }

    public static BigDecimal getDecimalFromString(String value) { return value == null ? null : new BigDecimal(value); }

    public static boolean isCharacterMinValue(Character value) { return value != null && value == Character.MIN_VALUE; }

    public static boolean isStringType(Object value) { return value instanceof String; }

    public static Object getMapEntry(String key, Object value) { return new AbstractMap.SimpleEntry<String, Object>(key, value); }
}
