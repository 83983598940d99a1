// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a write-through operation on an item.
package com.alachisoft.ncache.runtime.datasourceprovider;

public class WriteOperation extends WriteOperationBase {
    private ProviderCacheItem providerItem;
    private WriteOperationType operationType;

    public ProviderCacheItem getProviderItem() { return providerItem; }
    public void setProviderItem(ProviderCacheItem providerItem) { this.providerItem = providerItem; }
    public WriteOperationType getOperationType() { return operationType; }
    public void setOperationType(WriteOperationType operationType) { this.operationType = operationType; }
}
