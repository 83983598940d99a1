// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: progress a cache loader keeps between batches.
package com.alachisoft.ncache.runtime.cacheloader;

public class LoaderState {
    private Object state;

    public Object getState() { return state; }
    public void setState(Object state) { this.state = state; }
}
