// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: a distributed data structure a provider loads or writes.
package com.alachisoft.ncache.runtime.datasourceprovider;

public class ProviderDataStructureItem extends ProviderItemBase {
    private Object data;
    private long counter;
    private DistributedDataStructureType type;

    public ProviderDataStructureItem(Object data) { this.data = data; }

    public Object getData() { return data; }
    public void setData(Object data) { this.data = data; }
    public void setDataInternal(Object data) { this.data = data; }
    public long getCounter() { return counter; }
    public void setCounter(long counter) { this.counter = counter; }
    public DistributedDataStructureType getType() { return type; }
    public void setType(DistributedDataStructureType type) { this.type = type; }
}
