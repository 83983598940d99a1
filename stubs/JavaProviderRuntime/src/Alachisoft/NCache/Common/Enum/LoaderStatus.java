// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: loader states, in the cache's order.
package Alachisoft.NCache.Common.Enum;

public enum LoaderStatus {
    NotStarted, Assigned, InProgress, Completed, Failed, Interrupted, Stopped
}
