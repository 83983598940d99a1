// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: an item as a conflict resolver sees it.
package com.alachisoft.ncache.runtime.bridge;

public class ProviderBridgeItem {
    private final String key;
    private final Object value;
    private final BridgeItemOpCodes opCode;
    private final BridgeItemVersion version;

    public ProviderBridgeItem(String key, Object value, BridgeItemOpCodes opCode, BridgeItemVersion version) {
        this.key = key;
        this.value = value;
        this.opCode = opCode;
        this.version = version;
    }

    public Object getKey() { return key; }
    public Object getValue() { return value; }
    public BridgeItemOpCodes getOpCode() { return opCode; }
    public BridgeItemVersion getBridgeItemVersion() { return version; }
}
