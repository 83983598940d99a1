// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: serialization formats, in the cache's order.
package Alachisoft.NCache.Common.Enum;

public enum SerializationFormat {
    Binary, Json
}
