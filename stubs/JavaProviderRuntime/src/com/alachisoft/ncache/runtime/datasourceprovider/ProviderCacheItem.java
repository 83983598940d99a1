// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: an item a provider loads or writes.
package com.alachisoft.ncache.runtime.datasourceprovider;

public class ProviderCacheItem extends ProviderItemBase {
    private final Object value;

    public ProviderCacheItem(Object value) { this.value = value; }

    public Object getValue() { return value; }
}
