// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: serialization flags of a value.
package com.alachisoft.ncache.serialization.util;

public class SerializationBitSet {
    private byte data;

    public boolean isBitSet(byte bit) { return (data & bit) == bit; }
    public void setBit(byte bit) { data |= bit; }
}
