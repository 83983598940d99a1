// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: Oracle parameter types, in the cache's order.
package com.alachisoft.ncache.runtime.dependencies;

public enum OracleCmdParamsType {
    BFile, Blob, Byte, Char, Clob, Date, Decimal, Double, Long, LongRaw, Int16, Int32, Int64, IntervalDS, IntervalYM, NClob, NChar, NVarchar2, Raw, RefCursor, Single, TimeStamp, TimeStampLTZ, TimeStampTZ, Varchar2, XmlType
}
