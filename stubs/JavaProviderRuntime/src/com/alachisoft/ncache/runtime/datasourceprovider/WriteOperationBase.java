// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: key and retry count of a write-through operation.
package com.alachisoft.ncache.runtime.datasourceprovider;

public abstract class WriteOperationBase {
    private String key;
    private int retryCount;

    public String getKey() { return key; }
    public void setKey(String key) { this.key = key; }
    public int getRetryCount() { return retryCount; }
    public void setRetryCount(int retryCount) { this.retryCount = retryCount; }
}
