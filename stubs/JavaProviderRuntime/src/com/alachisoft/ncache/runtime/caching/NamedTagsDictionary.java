// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: named tags of an item.
package com.alachisoft.ncache.runtime.caching;

import java.math.BigDecimal;
import java.util.Date;
import java.util.Iterator;
import java.util.LinkedHashMap;
import java.util.Map;

public class NamedTagsDictionary {
    private final Map<String, Object> tags = new LinkedHashMap<>();

    public void add(String key, int value) { tags.put(key, value); }
    public void add(String key, long value) { tags.put(key, value); }
    public void add(String key, float value) { tags.put(key, value); }
    public void add(String key, double value) { tags.put(key, value); }
    public void add(String key, String value) { tags.put(key, value); }
    public void add(String key, char value) { tags.put(key, value); }
    public void add(String key, boolean value) { tags.put(key, value); }
    public void add(String key, BigDecimal value) { tags.put(key, value); }
    public void add(String key, Date value) { tags.put(key, value); }

    public Object getValue(String key) { return tags.get(key); }

    public Iterator<String> getKeysIterator() { return tags.keySet().iterator(); }
}
