// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a write-through operation on a distributed data structure.
package com.alachisoft.ncache.runtime.datasourceprovider;

public class DataStructureWriteOperation extends WriteOperationBase {
    private ProviderDataStructureItem providerItem;
    private DataStructureOperationType operationType;

    public ProviderDataStructureItem getProviderItem() { return providerItem; }
    public void setProviderItem(ProviderDataStructureItem providerItem) { this.providerItem = providerItem; }
    public DataStructureOperationType getOperationType() { return operationType; }
    public void setOperationType(DataStructureOperationType operationType) { this.operationType = operationType; }
    public DistributedDataStructureType getDataType() { return providerItem == null ? null : providerItem.getType(); }
}
