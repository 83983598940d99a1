// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: resync options of an item.
package com.alachisoft.ncache.runtime.caching;

public class ResyncOptions {
    private final boolean resyncOnExpiration;
    private final String providerName;

    public ResyncOptions(boolean resyncOnExpiration, String providerName) {
        this.resyncOnExpiration = resyncOnExpiration;
        this.providerName = providerName;
    }

    public boolean isResyncOnExpiration() { return resyncOnExpiration; }

    public String getProviderName() { return providerName; }
}
