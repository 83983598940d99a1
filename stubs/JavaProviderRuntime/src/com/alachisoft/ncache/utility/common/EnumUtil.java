// Stand-in for the Java runtime library the cache's JNI bridge (part 026) looks up; written from
// the bridge's class and method lookups: runtime enums by number.
package com.alachisoft.ncache.utility.common;

import Alachisoft.NCache.Common.Enum.SerializationFormat;
import Alachisoft.NCache.Common.Enum.UserObjectType;
import com.alachisoft.ncache.runtime.caching.expiration.ExpirationType;
import com.alachisoft.ncache.runtime.datasourceprovider.*;
import com.alachisoft.ncache.runtime.dependencies.KeyDependencyType;

public class EnumUtil {
    private static <E extends Enum<E>> E at(E[] values, int i) { return i >= 0 && i < values.length ? values[i] : null; }

    public static ExpirationType getExpirationType(int i) { return at(ExpirationType.values(), i); }
    public static int getExpirationTypeValue(ExpirationType e) { return e.ordinal(); }
    public static WriteOperationType getWriteOperationType(int i) { return at(WriteOperationType.values(), i); }
    public static int getWriteOperationTypeValue(WriteOperationType e) { return e.ordinal(); }
    public static DataStructureOperationType getDataStructureOperationType(int i) { return at(DataStructureOperationType.values(), i); }
    public static int getDataStructureOperationTypeValue(DataStructureOperationType e) { return e.ordinal(); }
    public static DistributedDataStructureType getDataStructureType(int i) { return at(DistributedDataStructureType.values(), i); }
    public static int getDataStructureTypeValue(DistributedDataStructureType e) { return e.ordinal(); }
    public static int getOperationResultStatusValue(OperationResult.Status e) { return e.ordinal(); }
    public static KeyDependencyType getKeyDepenedencyType(int i) { return at(KeyDependencyType.values(), i); }
    public static int getKeyDepenedencyTypeValue(KeyDependencyType e) { return e.ordinal(); }
    public static SerializationFormat getSerializationFormat(int i) { return at(SerializationFormat.values(), i); }
    public static int getSerializationFormatValue(SerializationFormat e) { return e.ordinal(); }
    public static UserObjectType getUserObjectType(int i) { return at(UserObjectType.values(), i); }
    public static int getUserObjectTypeValue(UserObjectType e) { return e.ordinal(); }
}
