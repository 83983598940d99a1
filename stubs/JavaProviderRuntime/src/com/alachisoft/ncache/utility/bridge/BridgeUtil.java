// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: builds the items a conflict resolver compares.
package com.alachisoft.ncache.utility.bridge;

import com.alachisoft.ncache.runtime.bridge.*;

public class BridgeUtil {
    public static ProviderBridgeItem getBridgeProviderItem(String key, Object value, int opCode, int version) {
        return new ProviderBridgeItem(key, value, BridgeItemOpCodes.values()[opCode], BridgeItemVersion.values()[version]);
    }
}
