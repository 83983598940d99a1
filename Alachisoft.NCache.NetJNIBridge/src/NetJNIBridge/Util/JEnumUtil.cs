/*
 * Translates .NET enum values to the matching Java enum objects and back by calling static methods
 * of the Java EnumUtil class over JNI. Each .NET-to-Java method casts the enum to int and lets
 * Java choose the constant. Each Java-to-.NET method hands a Java enum object to Java and gets its
 * int back, which callers cast to the .NET enum. Both directions depend on the two sides numbering
 * each enum alike. Every JMethod handle is resolved once in a static field, and no instance state
 * is used even though the class derives from JObject.
 */
using System;
using Alachisoft.NCache.Runtime.Dependencies;
using Alachisoft.NCache.Common.DataStructures;
using Alachisoft.NCache.Common.DataStructures.Clustered;
using Alachisoft.NCache.Runtime.Caching;
using Alachisoft.NCache.Runtime.Serialization.IO;
using Alachisoft.NCache.Runtime.DatasourceProviders;
using Alachisoft.NCache.Common;
using Alachisoft.NCache.Common.Enum;

using Alachisoft.NCache.JNIBridge.Net;
using Alachisoft.NCache.JNIBridge.Util;

namespace Alachisoft.NCache.NetJNIBridge.Util
{
    public class JEnumUtil : JObject
    {
        /// <summary>
        /// All handles below are static methods of this Java class, looked up by name and JNI
        /// signature; a signature such as (I)L...; means an int goes in and an object comes out.
        /// </summary>
        static readonly JClass _jEnumUtil = JClass.ForName("com/alachisoft/ncache/utility/common/EnumUtil");

        /// <summary>
        /// Pairs like this one cover both directions for a single enum: int to Java constant, and
        /// Java constant to int.
        /// </summary>
        private static readonly JMethod _getExpirationType = _jEnumUtil.GetStaticMethod("getExpirationType", "(I)Lcom/alachisoft/ncache/runtime/caching/expiration/ExpirationType;");
        private static readonly JMethod _getExpirationTypeValue = _jEnumUtil.GetStaticMethod("getExpirationTypeValue", "(Lcom/alachisoft/ncache/runtime/caching/expiration/ExpirationType;)I");

        private static readonly JMethod _getWriteOperationType = _jEnumUtil.GetStaticMethod("getWriteOperationType", "(I)Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperationType;");
        private static readonly JMethod _getWriteOperationTypeValue = _jEnumUtil.GetStaticMethod("getWriteOperationTypeValue", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/WriteOperationType;)I");

        /// <summary>
        /// The .NET field names say DataTypeWriteOperation, but they bind to the Java
        /// getDataStructureOperationType methods, which work on DataStructureOperationType.
        /// </summary>
        private static readonly JMethod _getDataTypeWriteOperationType = _jEnumUtil.GetStaticMethod("getDataStructureOperationType", "(I)Lcom/alachisoft/ncache/runtime/datasourceprovider/DataStructureOperationType;");
        private static readonly JMethod _getDataTypeWriteOperationTypeValue = _jEnumUtil.GetStaticMethod("getDataStructureOperationTypeValue", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/DataStructureOperationType;)I");

        private static readonly JMethod _getDataStructureType = _jEnumUtil.GetStaticMethod("getDataStructureType", "(I)Lcom/alachisoft/ncache/runtime/datasourceprovider/DistributedDataStructureType;");
        private static readonly JMethod _getDataStructureTypeValue = _jEnumUtil.GetStaticMethod("getDataStructureTypeValue", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/DistributedDataStructureType;)I");

        /// <summary>
        /// Operation result status has only the Java-to-int direction; the $ in the signature names
        /// the nested Status type inside OperationResult.
        /// </summary>
        private static readonly JMethod _getOperationResultStatusValue = _jEnumUtil.GetStaticMethod("getOperationResultStatusValue", "(Lcom/alachisoft/ncache/runtime/datasourceprovider/OperationResult$Status;)I");

       
        private static readonly JMethod _getKeyDepenedencyType = _jEnumUtil.GetStaticMethod("getKeyDepenedencyType", "(I)Lcom/alachisoft/ncache/runtime/dependencies/KeyDependencyType;");
        private static readonly JMethod _getKeyDepenedencyTypeValue = _jEnumUtil.GetStaticMethod("getKeyDepenedencyTypeValue", "(Lcom/alachisoft/ncache/runtime/dependencies/KeyDependencyType;)I");

        private static readonly JMethod _getSerializationFormat = _jEnumUtil.GetStaticMethod("getSerializationFormat", "(I)LAlachisoft/NCache/Common/Enum/SerializationFormat;");
        private static readonly JMethod _getSerializationFormatValue = _jEnumUtil.GetStaticMethod("getSerializationFormatValue", "(LAlachisoft/NCache/Common/Enum/SerializationFormat;)I");

        private static readonly JMethod _getUserObjectType = _jEnumUtil.GetStaticMethod("getUserObjectType", "(I)LAlachisoft/NCache/Common/Enum/UserObjectType;");
        private static readonly JMethod _getgetUserObjectTypeValue = _jEnumUtil.GetStaticMethod("getUserObjectTypeValue", "(LAlachisoft/NCache/Common/Enum/UserObjectType;)I");

       

        /// <summary>
        /// Sends (int)type, so a member whose value is 1 reaches Java as 1; whatever Java returns
        /// is passed back, null included.
        /// </summary>
        public static JObject GetExpirationType(ExpirationType type)
        {
            var obj = _getExpirationType.CallObject(null, ((int)type));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        /// <summary>
        /// Called with null as the target because the Java method is static;
        /// JExpiration.GetExpirationType calls it only when its Java type is not null.
        /// </summary>
        public static int GetExpirationTypeValue(JObject type)
        {
            return _getExpirationTypeValue.CallInt(null, type);
        }

        public static JObject GetWriteOperationType(WriteOperationType type)
        {
            var obj = _getWriteOperationType.CallObject(null, ((int)type));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        public static int GetWriteOperationTypeValue(JObject type)
        {
            return _getWriteOperationTypeValue.CallInt(null, type);
        }

        /// <summary>
        /// Used by JDataTypeWriteOperation.SetOperationType, which passes the returned Java
        /// constant straight to setOperationType.
        /// </summary>
        public static JObject GetDataTypeWriteOperationType(DatastructureOperationType type)
        {
            var obj = _getDataTypeWriteOperationType.CallObject(null, ((int)type));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        /// <summary>
        /// JDataTypeWriteOperation.GetOperationType returns this int as is, and returns 0 without
        /// calling here when its Java object is null.
        /// </summary>
        public static int GetDataTypeWriteOperationTypeValue(JObject type)
        {
            return _getDataTypeWriteOperationTypeValue.CallInt(null, type);
        }

        /// <summary>
        /// The int sent is the enum's numeric value; JDataTypeWriteOperation reads this enum back
        /// through GetDataStructureTypeValue followed by a cast to byte and then to
        /// DistributedDataType.
        /// </summary>
        public static JObject GetDataStructureType(DistributedDataType type)
        {
            var obj = _getDataStructureType.CallObject(null, ((int)type));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        public static int GetDataStructureTypeValue(JObject type)
        {
            return _getDataStructureTypeValue.CallInt(null, type);
        }

        public static int GetOperationResultStatus(JObject status)
        {
            return _getOperationResultStatusValue.CallInt(null, status);
        }

        public static int GetKeyDependencyTypeValue(JObject dependencyType)
        {
            return _getKeyDepenedencyTypeValue.CallInt(null, dependencyType);
        }
        /// <summary>
        /// Converts a .NET KeyDependencyType to the Java constant; a null result from Java is
        /// passed on to the caller.
        /// </summary>
        public static JObject GetKeyDependencyType(KeyDependencyType type)
        {
            var obj = _getKeyDepenedencyType.CallObject(null, ((int)type));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        

        /// <summary>
        /// Reverse of GetSerializationFormat below: a Java constant goes in and an int comes out.
        /// </summary>
        public static int GetSerializationFormatValue(JObject value)
        {
            return _getSerializationFormatValue.CallInt(null, value);
        }

        public static JObject GetSerializationFormat(SerializationFormat type)
        {
            var obj = _getSerializationFormat.CallObject(null, ((int)type));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }

        public static int GetUserObjectTypeValue(JObject value)
        {
            return _getgetUserObjectTypeValue.CallInt(null, value);
        }

        /// <summary>
        /// Same pattern as the other int-to-Java methods: (int)type goes to the static Java
        /// getUserObjectType, and its result, possibly null, is returned.
        /// </summary>
        public static JObject GetUserObjectType(UserObjectType type)
        {
            var obj = _getUserObjectType.CallObject(null, ((int)type));
            if (obj != null)
            {
                return obj;
            }
            return null;
        }
    }
}
