// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: Java serialization of values, and the query attributes of indexed types.
package com.alachisoft.ncache.serialization.util;

import java.io.ByteArrayInputStream;
import java.io.ByteArrayOutputStream;
import java.io.IOException;
import java.io.ObjectInputStream;
import java.io.ObjectOutputStream;
import java.lang.reflect.Field;
import java.util.ArrayList;
import java.util.HashMap;
import java.util.List;
import java.util.Map;
import java.util.concurrent.ConcurrentHashMap;

public class SerializationUtil {
    private static final Map<String, String> compactTypes = new ConcurrentHashMap<>();
    private static final Map<String, TypeInfoMap> typeInfoMaps = new ConcurrentHashMap<>();

    public static void initialize(String compactTypeInfo, String cacheContext) {
        if (compactTypeInfo != null) compactTypes.put(cacheContext, compactTypeInfo);
    }

    public static void unRegisterCache(String cacheContext) {
        compactTypes.remove(cacheContext);
        typeInfoMaps.remove(cacheContext);
    }

    /** A byte[] is taken as already serialized. */
    public static byte[] safeSerialize(Object value, String cacheContext, SerializationBitSet flags) throws IOException {
        if (value == null || value instanceof byte[]) return (byte[]) value;
        ByteArrayOutputStream bytes = new ByteArrayOutputStream();
        try (ObjectOutputStream out = new ObjectOutputStream(bytes)) {
            out.writeObject(value);
        }
        return bytes.toByteArray();
    }

    /** A byte[] that is not a Java serialization stream is returned as it is. */
    public static Object safeDeserialize(Object value, String cacheContext, SerializationBitSet flags) throws IOException, ClassNotFoundException {
        if (!(value instanceof byte[])) return value;
        byte[] bytes = (byte[]) value;
        if (bytes.length < 2 || (bytes[0] & 0xFF) != 0xAC || (bytes[1] & 0xFF) != 0xED) return value;
        try (ObjectInputStream in = new ObjectInputStream(new ByteArrayInputStream(bytes))) {
            return in.readObject();
        }
    }

    public static byte[] serializeDataStructureItem(Object value) throws IOException {
        return safeSerialize(value, null, null);
    }

    public static void registerTypeInfoMap(String cacheContext, TypeInfoMap map) { typeInfoMaps.put(cacheContext, map); }

    public static void UnRegisterTypeInfoMap(String cacheContext) { typeInfoMaps.remove(cacheContext); }

    public static HashMap<String, List<Object>> getQueryInfo(Object value, String cacheContext) throws IllegalAccessException {
        TypeInfoMap map = typeInfoMaps.get(cacheContext);
        return map == null ? null : getQueryInfo(value, map);
    }

    /** Type id (as text) to the values of the type's indexed attributes, in their order; null for a type that is not indexed. */
    public static HashMap<String, List<Object>> getQueryInfo(Object value, TypeInfoMap map) throws IllegalAccessException {
        Integer id = map.getTypeId(value.getClass().getName());
        if (id == null) return null;
        List<Object> values = new ArrayList<>();
        for (String attribute : map.getAttributes(id)) values.add(read(value, attribute));
        HashMap<String, List<Object>> info = new HashMap<>();
        info.put(String.valueOf(id), values);
        return info;
    }

    private static Object read(Object value, String attribute) throws IllegalAccessException {
        for (Class<?> c = value.getClass(); c != null; c = c.getSuperclass()) {
            try {
                Field field = c.getDeclaredField(attribute);
                field.setAccessible(true);
                return field.get(value);
            } catch (NoSuchFieldException e) {
                // look in the superclass
            }
        }
        return null;
    }
}
