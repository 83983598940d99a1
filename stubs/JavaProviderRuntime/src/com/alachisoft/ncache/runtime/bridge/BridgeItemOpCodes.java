// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: operations a bridged item comes from.
package com.alachisoft.ncache.runtime.bridge;

public enum BridgeItemOpCodes {
    Add, Update, Remove, Clear
}
