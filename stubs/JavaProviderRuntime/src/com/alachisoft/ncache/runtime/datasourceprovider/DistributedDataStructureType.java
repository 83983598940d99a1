// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: distributed data structure kinds, in the cache's order.
package com.alachisoft.ncache.runtime.datasourceprovider;

public enum DistributedDataStructureType {
    None, List, Queue, Set, Map, Counter
}
