// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: the query-indexed types of a cache, read from the protocol string the .NET side writes: "typeCount\"" then per type "id\"typeName\"attributeCount\"attribute\"...".
package com.alachisoft.ncache.serialization.util;

import java.util.ArrayList;
import java.util.HashMap;
import java.util.List;
import java.util.Map;

public class TypeInfoMap {
    private final Map<String, Integer> typeIds = new HashMap<>();
    private final Map<Integer, List<String>> attributes = new HashMap<>();

    public TypeInfoMap(String protocolString) {
        String[] parts = protocolString.split("\"", -1);
        int p = 0;
        int types = Integer.parseInt(parts[p++]);
        for (int t = 0; t < types; t++) {
            int id = Integer.parseInt(parts[p++]);
            typeIds.put(parts[p++], id);
            int count = Integer.parseInt(parts[p++]);
            List<String> names = new ArrayList<>();
            for (int a = 0; a < count; a++) names.add(parts[p++]);
            attributes.put(id, names);
        }
    }

    public Integer getTypeId(String typeName) { return typeIds.get(typeName); }

    public List<String> getAttributes(int typeId) { return attributes.get(typeId); }
}
